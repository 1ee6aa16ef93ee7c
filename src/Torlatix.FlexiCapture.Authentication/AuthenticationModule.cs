/*
 * Authenticates ASP.NET requests on paths where a custom configuration section enables it,
 * accepting an encrypted ticket cookie or HTTP Basic credentials checked against a custom
 * membership provider or local machine accounts. On AuthenticateRequest, an already authenticated
 * user passes straight through. Otherwise, if a Basic header or the ticket cookie is present, the
 * ticket is tried first and the header second. Success installs a generic principal and reissues
 * the ticket cookie, while failure ends the response with 401. EndRequest turns any 401 on an
 * enabled path into a Basic challenge.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Security;
using Torlatix.FlexiCapture.Authentication.Management;
using System.IO;
using Microsoft.Web.Administration;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;

namespace Torlatix.FlexiCapture.Authentication
{
    public class AuthenticationModule : IHttpModule
    {
        /// <summary>
        /// The ticket itself is stored under the "Ticket" subkey of this cookie.
        /// </summary>
        private const string authCookieName = "FlexiCaptureTmpPrn";
        private const string ticketCookieParam = "Ticket";
        
        /// <summary>
        /// Every successful authentication reissues the ticket, so the thirty minutes restart from
        /// each accepted request.
        /// </summary>
        private const int ticketTimeoutMinutes = 30;

        private CustomMembershipProvider customProvider;
        private PrincipalContext principalContext;

        /// <summary>
        /// Keyed by request path, filled on first lookup and never cleared, so a path's enabled
        /// flag is read from configuration once per module instance.
        /// </summary>
        private Dictionary<string, bool> contextEnabledStatus; 

        /// <summary>
        /// Resolved once when the type initializes and used by isLocalAddress to recognise requests
        /// coming from this host.
        /// </summary>
        private static readonly IPAddress[] localIPs =
			Dns.GetHostAddresses(Dns.GetHostName());

        public AuthenticationModule()
        {
            customProvider = new CustomMembershipProvider();
            contextEnabledStatus = new Dictionary<string, bool>();
            // A machine context makes validateWindowsUser check local accounts, not a domain.
            principalContext = new PrincipalContext(ContextType.Machine);
		}

        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += OnAuthenticate;
            context.EndRequest += OnLeave;
        }

        private void OnAuthenticate(object sender, EventArgs e)
        {
			HttpContext context = HttpContext.Current;
            // A user already authenticated earlier in the pipeline skips this module's checks and
            // authorization entirely.
            if (context.User != null)
            {
				var authIdentity = context.User.Identity;
				if (authIdentity != null)
				{
					if (authIdentity.IsAuthenticated)
					{
						HttpContext.Current.SkipAuthorization = true;
						return;
					}
				}
			}
			// With nothing presented, the request continues unauthenticated rather than being
			// denied; a later 401 still gets the Basic challenge in OnLeave.
			if (!IsConfigurationEnabled() || 
                (!IsHeaderPresent && !IsAuthCookiePresent))
            {
                return;
            }

            string originalUserName = "";

            if (authenticateUser(ref originalUserName))
            {
                // Downstream code reads the accepted name from this header; on the "Admin"
                // fallback the header is set but no principal is installed.
                HttpContext.Current.Request.Headers.Add("OriginalUserName", originalUserName);
                HttpContext.Current.SkipAuthorization = true;
            }
            else 
            { 
                DenyAccess(); 
            }
        }

        private void OnLeave(object sender, EventArgs e)
        {
            // Only responses that already carry 401 on an enabled path are rewritten into a
            // challenge.
            if (IsConfigurationEnabled() && (HttpContext.Current.Response.StatusCode == 401))
            {
                SendAuthenticationHeader();
            }
        }

        public void Dispose()
        {
        }

        protected bool IsConfigurationEnabled()
        {
            string contextUrl = HttpContext.Current.Request.Path;
            bool isAuthenticationEnabled = false;

            // For example, the first request to "/api/x" reads Configuration.IsEnabled and caches
            // it, and later requests to "/api/x" reuse the cached value.
            if (!contextEnabledStatus.TryGetValue(contextUrl, out isAuthenticationEnabled))
            {
                isAuthenticationEnabled = Configuration.IsEnabled;
                contextEnabledStatus.Add(contextUrl, isAuthenticationEnabled);
            }
            return isAuthenticationEnabled;
        }

        protected CustomAuthenticationSection Configuration
        {
            get
            {
                return (CustomAuthenticationSection)WebConfigurationManager.GetSection(HttpContext.Current, CustomAuthenticationSection.SectionName, typeof(CustomAuthenticationSection)); 
            }
        }

        protected MembershipProvider CustomProvider
        {
            get
            {
                return customProvider;
            }
        }

        protected bool IsHeaderPresent
        {
            get
            {
                HttpContext context = HttpContext.Current;
                string header = context.Request.Headers["Authorization"];

                return !String.IsNullOrEmpty(header);
            }
        }

        protected bool IsAuthCookiePresent
        {
            get
            {
                HttpContext context = HttpContext.Current;
                HttpCookieCollection cookies = context.Request.Cookies;
                for (int i = 0; i < cookies.Count; ++i)
                {
                    HttpCookie cookie = cookies.Get(i);
                    // The name comparison is case-sensitive.
                    if (cookie.Name == authCookieName) return true;
                }
                return false;
            }
        }

        private bool authenticateUser(ref string originalUserName)
        {
            string authHeader = HttpContext.Current.Request.Headers["Authorization"];
            originalUserName = "";
            string login = String.Empty;
            string password = String.Empty;
            var hasBasicHeader = false;
            if (authHeader != null && authHeader.StartsWith("Basic"))
            {
                // Decoded credentials are only trusted later if the header split into a non-empty
                // login and a password.
                hasBasicHeader = extractCredentials(authHeader, ref login, ref password);
            }
            // A valid ticket wins: its name overwrites any login taken from the header, and the
            // header password is never checked.
            if (authenticateByTicket(ref login))
            {
                SetPrincipal(login);
                saveTicketToCookie(login);
                originalUserName = login;
                new AuthenticationSuccessEvent(this, login).Raise();
                return true;
            }
            if (hasBasicHeader)
            {
                // A correct password is still refused when the provider says the user must reset
                // it.
                if ((customProvider.ValidateUser(login, password) || validateWindowsUser(login, password))
                    && !customProvider.UserNeedToResetPassword(login))
                {
                    originalUserName = login;                    
                    SetPrincipal(originalUserName);
                    saveTicketToCookie(login);
                    new AuthenticationSuccessEvent(this, login).Raise();
                    return true;
                }
            }
            // If authentication information was not present and the custom auth type is uninitialized
            // --> use Admin credentials.
            else if (!customProvider.IsInitialized)
            {
                originalUserName = "Admin";
                return true;
            }
            // Every success path returns early, so originalUserName is still empty when the
            // failure event is raised.
            new AuthenticationFailureEvent(this, originalUserName).Raise();
            return false;
        }

        private static void DenyAccess()
        {
            HttpContext context = HttpContext.Current;
            context.Response.StatusCode = 401;
            // Ending the response stops the pipeline so no handler runs for the denied request.
            context.Response.End();
        }

        private static void SetPrincipal(string username)
        {
            GenericIdentity identity = new GenericIdentity(username, "FlexiCaptureAuthentication");
            // A null role list means the principal belongs to no roles.
            GenericPrincipal principal = new GenericPrincipal(identity, null);
            HttpContext.Current.User = principal;
        }

        private void SendAuthenticationHeader()
        {
            HttpContext context = HttpContext.Current;
            context.Response.StatusCode = 401;
            // An existing challenge header is overwritten instead of adding a second one.
            string authHeader = context.Response.Headers.Get("WWW-Authenticate");
            if (authHeader == null)
                context.Response.AddHeader("WWW-Authenticate", "Basic");
            else
                context.Response.Headers["WWW-Authenticate"] = "Basic";
            context.Response.End();
        }

        private bool extractCredentials(string authHeader, ref string login, ref string password)
        {
            // Skips the six characters of "Basic " before the encoded part.
            string encodedCredentials = authHeader.Substring(6).Trim();
            Encoding encoding = Encoding.GetEncoding("iso-8859-1");
            string usernamePassword = encoding.GetString(Convert.FromBase64String(encodedCredentials));

			// Splitting at the first colon lets passwords contain colons: "alice:p:w" gives login
			// "alice" and password "p:w". A leading colon, as in ":pw", yields separator 0 and is
			// rejected.
			int separator = usernamePassword.IndexOf(':');
			if (separator > 0)
			{
				login = usernamePassword.Substring(0, separator);
				password = usernamePassword.Substring(separator + 1);
				return true;
			}
			return false;
		}

		private bool isLocalAddress(string address)
        {
            // Loopback literals are accepted without parsing or scanning the host's addresses.
            if (address == "127.0.0.1" || address == "::1")
				return true;

            foreach (var localIP in localIPs)
            {
                if (localIP.Equals(IPAddress.Parse(address)))
                    return true;
            }
            return false;
        }

		private bool authenticateByTicket(ref string login)
		{
			HttpCookie cookie = HttpContext.Current.Request.Cookies.Get(authCookieName);
			if (cookie == null)
			{
				return false;
			}

			string ticket = cookie[ticketCookieParam];
			if (ticket == null)
			{
				return false;
			}

			try
			{
				FormsAuthenticationTicket authTicket = FormsAuthentication.Decrypt(ticket);
				if (authTicket == null)
				{
					return false;
				}

				string address = HttpContext.Current.Request.UserHostAddress;

                if (!authTicket.UserData.Split(';').Contains(address) && !isLocalAddress(address))
				{
					return false;
				}

				// Expiry is checked only after the address matched.
				if (authTicket.Expired)
				{
					return false;
				}

				login = authTicket.Name;
				return true;
			}
            catch (Exception)
            {
            }
			return false;
		}

		private void saveTicketToCookie(string login)
		{
			HttpCookie cookie = new HttpCookie(authCookieName);
			var address = HttpContext.Current.Request.UserHostAddress;
            // The value of the FlexiCaptureTmpClip cookie, when present, is added as a second
            // allowed address.
            var clientAddress = getRemoteUserAddress();
            if (!String.IsNullOrEmpty(clientAddress))
            {
                address += ";" + clientAddress;
            }
			// Version 1, issued now, expiring ticketTimeoutMinutes later, with the allowed
			// addresses carried in UserData.
			var ticket = new FormsAuthenticationTicket(
				1,
				login,
				DateTime.Now,
				DateTime.Now.AddMinutes(ticketTimeoutMinutes),
				false, // do not remember between user sessions in browser
				address,
				"");

			cookie[ticketCookieParam] = FormsAuthentication.Encrypt(ticket);

			// Removing first leaves exactly one cookie of this name in the response.
			HttpContext.Current.Response.Cookies.Remove(authCookieName);
			HttpContext.Current.Response.Cookies.Set(cookie);
		}

		private bool validateWindowsUser(string login, string password)
        {
            try
            {
                // Lookup errors count as invalid credentials, so a failing machine lookup never
                // breaks authentication of custom-provider users.
                return principalContext.ValidateCredentials(login, password);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string getRemoteUserAddress()
        {
            var cookie = HttpContext.Current.Request.Cookies.Get("FlexiCaptureTmpClip");
            if (cookie != null)
            {
                // Returns the raw cookie value, which saveTicketToCookie appends to the allowed
                // addresses.
                return HttpContext.Current.Request.Cookies["FlexiCaptureTmpClip"].Value;
            }
            return null;
        }
	}
}
