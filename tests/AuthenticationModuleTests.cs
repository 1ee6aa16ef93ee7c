using System.Net;
using Xunit;

namespace Torlatix.FlexiCapture.Authentication.Tests
{
    /// <summary>
    /// The class shares one WebHost across all its tests, so no test may rely on another having run
    /// before it.
    /// </summary>
    public class AuthenticationModuleTests : IClassFixture<WebHost>
    {
        private readonly WebHost host;

        public AuthenticationModuleTests(WebHost host)
        {
            this.host = host;
        }

        [Fact]
        public void ADatabaseUserLogsInWithBasicCredentialsAndGetsATicket()
        {
            // Get takes a path, then basic credentials as "user:password", then a Cookie header;
            // null leaves either out.
            WebHost.Reply response = host.Get("MobileApp/Default.aspx", "carol:carol-password", null);

            Assert.Equal(HttpStatusCode.OK, response.Status);
            Assert.Equal("User: carol\nOriginalUserName: carol", response.Body);
            Assert.StartsWith("FlexiCaptureTmpPrn=Ticket=", response.Headers["Set-Cookie"]);
            Assert.Contains("100002 Authentication success user=carol", host.Log);
        }

        [Fact]
        public void AWrongPasswordAndAPasswordToResetAreRefusedWithABasicChallenge()
        {
            WebHost.Reply wrong = host.Get("WebServicesExternal.dll", "carol:wrong", null);
            // Bob's password is valid, as DBManagerTests shows, but he must reset it, so this
            // refusal comes from the reset flag.
            WebHost.Reply reset = host.Get("MobileApp/Default.aspx", "bob:bob-password", null);

            Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);
            Assert.Equal("Basic", wrong.Headers["WWW-Authenticate"]);
            Assert.Contains("100001 Authentication failure", host.Log);
            Assert.Equal(HttpStatusCode.Unauthorized, reset.Status);
        }

        [Fact]
        public void TheTicketAloneLogsInAgainAndAForgedOneDoesNot()
        {
            // Split(';')[0] keeps only name=value and drops the cookie's attributes, giving a
            // header the request can send back.
            string ticket = host.Get("MobileApp/Default.aspx", "carol:carol-password", null).Headers["Set-Cookie"].Split(';')[0];

            WebHost.Reply again = host.Get("MobileApp/Default.aspx", null, ticket);

            Assert.Equal("User: carol\nOriginalUserName: carol", again.Body);
            Assert.Equal(HttpStatusCode.Unauthorized, host.Get("MobileApp/Default.aspx", null, "FlexiCaptureTmpPrn=Ticket=forged").Status);
        }

        [Fact]
        public void WhereTheSectionIsOffTheModuleDoesNothingAndWithoutCredentialsTheApplicationChallenges()
        {
            WebHost.Reply off = host.Get("Default.aspx", "carol:wrong", null);
            WebHost.Reply anonymous = host.Get("MobileApp/Default.aspx", null, null);

            Assert.Equal(HttpStatusCode.OK, off.Status);
            // The reply may carry no Set-Cookie at all; the empty string keeps DoesNotContain from
            // receiving null.
            Assert.DoesNotContain("FlexiCaptureTmpPrn", off.Headers["Set-Cookie"] ?? "");
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
            Assert.Equal("Basic", anonymous.Headers["WWW-Authenticate"]);
        }

        [Fact]
        public void WithoutADatabaseACookieAloneRunsAsAdmin()
        {
            // Built with false, the host has no database, and a cookie alone gives an empty User
            // with OriginalUserName Admin.
            using (var unconfigured = new WebHost(false))
            {
                WebHost.Reply response = unconfigured.Get("MobileApp/Default.aspx", null, "FlexiCaptureTmpPrn=none");

                Assert.Equal(HttpStatusCode.OK, response.Status);
                Assert.Equal("User: \nOriginalUserName: Admin", response.Body);
            }
        }
    }
}
