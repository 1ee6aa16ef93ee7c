/*
 * Drives the WebAuthenticationModuleTool program through its verbs against a fresh copy of the
 * sample IIS machine for each test, then reads the resulting XML files with XPath through
 * IisMachine.Select and checks which files exist. Each test owns its IisMachine in a using block,
 * so the temporary folder is deleted and the current folder restored even when an assertion
 * throws. The verbs run in the order the tool expects (common, then install, then uninstall), and
 * running a verb a second time checks that it adds no duplicate entries. Only the last test looks
 * at the exit code.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Torlatix.FlexiCapture.Authentication.Tests
{
    public class InstallToolTests
    {
        /// <summary>
        /// These paths are relative to the machine's folder, because Select combines them with
        /// IisMachine.Folder.
        /// </summary>
        private const string AppHost = "inetsrv/config/applicationHost.config";
        private const string Administration = "inetsrv/config/administration.config";
        /// <summary>
        /// Element name of the module's configuration section, reused to build the XPath queries
        /// below.
        /// </summary>
        private const string Section = "TorlatixFlexiCaptureAuthentication11";
        private const string Monitoring = "wwwroot/FlexiCapture11/Monitoring/web.config";

        /// <summary>
        /// Returns only what the program wrote to standard output. Run records the exit code in
        /// iis.ExitCode, and callers here mostly ignore it.
        /// </summary>
        private static string Tool(IisMachine iis, string verb)
        {
            return iis.Run("WebAuthenticationModuleTool.exe", verb);
        }

        [Fact]
        public void CommonUnlocksTheSectionsAndConfiguresTheServerHandler()
        {
            using (var iis = new IisMachine())
            {
                Tool(iis, "common");

                // Single throws unless exactly one matching section is declared in the
                // authentication group, so a missing or doubled declaration fails the test.
                var section = iis.Select(AppHost, "//sectionGroup[@name='authentication']/section[@name='" + Section + "']").Single();
                Assert.Equal("Allow", (string)section.Attribute("overrideModeDefault"));
                Assert.Equal("Everywhere", (string)section.Attribute("allowDefinition"));
                // Counts the other sections in the authentication group that end up with
                // overrideModeDefault Allow; the sample machine yields exactly three.
                Assert.Equal(3, iis.Select(AppHost, "//sectionGroup[@name='authentication']/section[@overrideModeDefault='Allow' and @name!='" + Section + "']").Length);
                Assert.Single(iis.Select(AppHost, "//section[@name='httpErrors' and @overrideModeDefault='Allow']"));
                var handler = iis.Select("wwwroot/FlexiCapture11/Server/web.config", "//handlers/add").Single();
                Assert.Equal("wwwroot/FlexiCapture11/Server/IsapiLoader.dll", (string)handler.Attribute("scriptProcessor"));
                Assert.Single(iis.Select("wwwroot/FlexiCapture11/Server/web.config", "//httpErrors[@errorMode='Detailed']/remove[@statusCode='401']"));
                Assert.Single(iis.Select("wwwroot/FlexiCapture11/Monitoring/ScanStationInstall/web.config", "//handlers/add[@name='StaticFile']"));

                // Second run of common: the next assertion finds the loader's isapiCgiRestriction
                // entry only once, so repeating the verb adds no copy.
                Tool(iis, "common");

                Assert.Single(iis.Select(AppHost, "//isapiCgiRestriction/add[@path='wwwroot/FlexiCapture11/Server/IsapiLoader.dll']"));
            }
        }

        [Fact]
        public void InstallRegistersTheModuleAndProtectsTheApplications()
        {
            using (var iis = new IisMachine())
            {
                Tool(iis, "common");
                // Install runs twice on purpose; the Single assertions below would throw on a
                // doubled module or location entry.
                Tool(iis, "install");
                Tool(iis, "install");

                Assert.True(File.Exists(Path.Combine(iis.Folder, "assembly", "Torlatix.FlexiCapture.Authentication.dll")));
                Assert.True(File.Exists(Path.Combine(iis.Folder, "inetsrv/config/schema/TORLATIX.FlexiCapture.Authentication.xml")));
                var module = iis.Select(AppHost, "/configuration/system.webServer/modules/add").Single();
                // StartsWith, because the type string continues after the last comma with further
                // parts of the assembly name.
                Assert.StartsWith("Torlatix.FlexiCapture.Authentication.AuthenticationModule, Torlatix.FlexiCapture.Authentication,", (string)module.Attribute("type"));
                Assert.Equal("runtimeVersionv4.0", (string)module.Attribute("precondition"));
                // At server level the section is present but disabled; it is switched on only in
                // the locations checked next.
                Assert.Equal("false", (string)iis.Select(AppHost, "/configuration/system.webServer//" + Section).Single().Attribute("enabled"));
                foreach (string location in new[] { "WebServicesExternal.dll", "MobileApp" })
                {
                    // The path ends in "authentication/", so each query below only appends an
                    // element name and its condition.
                    string path = "/configuration/location[@path='Default Web Site/FlexiCapture11/Server/" + location + "']//authentication/";
                    Assert.Single(iis.Select(AppHost, path + Section + "[@enabled='true']"));
                    Assert.Single(iis.Select(AppHost, path + "windowsAuthentication[@enabled='false']"));
                    Assert.Single(iis.Select(AppHost, path + "basicAuthentication[@enabled='false']"));
                }
                Assert.Single(iis.Select(Administration, "//moduleProviders/add[@name='FlexiCaptureAuthenticationModuleService']"));
                Assert.Single(iis.Select(Administration, "//modules/add[@name='FlexiCaptureAuthenticationModuleService']"));
                // Exactly three httpErrors entries must point to the personal page.
                Assert.Equal(3, iis.Select("wwwroot/FlexiCapture11/web.config", "//httpErrors/error[@path='/FlexiCapture11/Login/PersonalPage.aspx']").Length);
                Assert.Single(iis.Select(Monitoring, "/configuration/system.webServer//" + Section + "[@enabled='true']"));
                Assert.Single(iis.Select(Monitoring, "//customErrors[@mode='On']"));
                Assert.Single(iis.Select(Monitoring, "//httpErrors/error[@statusCode='401' and @path='/FlexiCapture11/Login/Login.aspx?monitoring']"));
                Assert.Single(iis.Select(Monitoring, "//location[@path='DBConnection.aspx']//" + Section + "[@enabled='false']"));
                // Counts anonymousAuthentication elements with enabled true inside location
                // elements, not the locations themselves.
                Assert.Equal(6, iis.Select(Monitoring, "//location//anonymousAuthentication[@enabled='true']").Length);
                Assert.Single(iis.Select(Monitoring, "//appSettings/add[@key='ShowCustomAuthenticationUI' and @value='true']"));
                Assert.Single(iis.Select("wwwroot/FlexiCapture11/Monitoring/ScanStationInstall/web.config", "//httpErrors/remove[@statusCode='401']"));
                // keys is lazy: the seven web.config files are read when Distinct runs. Single
                // throws if an application lacks exactly one machineKey, and Assert.Single on the
                // distinct values requires all seven decryptionKey values to be equal.
                var keys = new[] { "Monitoring", "Server", "Login", "Capture", "Verification", "DataVerification", "Scanning" }
                    .Select(app => (string)iis.Select("wwwroot/FlexiCapture11/" + app + "/web.config", "//machineKey").Single().Attribute("decryptionKey"));
                Assert.Single(keys.Distinct());
            }
        }

        [Fact]
        public void UninstallUndoesTheInstallation()
        {
            using (var iis = new IisMachine())
            {
                Tool(iis, "common");
                Tool(iis, "install");
                Tool(iis, "uninstall");

                Assert.False(File.Exists(Path.Combine(iis.Folder, "assembly", "Torlatix.FlexiCapture.Authentication.dll")));
                Assert.False(File.Exists(Path.Combine(iis.Folder, "inetsrv/config/schema/TORLATIX.FlexiCapture.Authentication.xml")));
                // After uninstall no location element of any kind remains in
                // applicationHost.config.
                Assert.Empty(iis.Select(AppHost, "//location"));
                Assert.Empty(iis.Select(AppHost, "//" + Section));
                Assert.Empty(iis.Select(AppHost, "//section[@name='" + Section + "']"));
                Assert.Empty(iis.Select(AppHost, "//modules/add"));
                // administration.config is left with no add element anywhere.
                Assert.Empty(iis.Select(Administration, "//add"));
                Assert.Empty(iis.Select(Monitoring, "//location"));
                Assert.Empty(iis.Select(Monitoring, "//" + Section));
                // The setting stays in place with its value switched to false rather than being
                // removed.
                Assert.Single(iis.Select(Monitoring, "//appSettings/add[@key='ShowCustomAuthenticationUI' and @value='false']"));
                Assert.Equal(2, iis.Select("wwwroot/FlexiCapture11/web.config", "//httpErrors/error[@path='/FlexiCapture11/Monitoring/Home.aspx']").Length);
            }
        }

        [Fact]
        public void UninstallWithNothingInstalledReportsTheFailedStepsAndGoesOn()
        {
            using (var iis = new IisMachine())
            {
                // Uninstall on a machine where neither common nor install has run.
                string output = Tool(iis, "uninstall");

                // The output is split on '\n' and each line trimmed, which also drops a trailing
                // '\r'; exactly two lines must read "Installation failed".
                Assert.Equal(2, output.Split('\n').Count(line => line.Trim() == "Installation failed"));
                // The root application's httpErrors must still have errorMode Custom after the
                // failed steps.
                Assert.Single(iis.Select("wwwroot/FlexiCapture11/web.config", "//httpErrors[@errorMode='Custom']"));
            }
        }

        [Fact]
        public void AnUnknownVerbPrintsTheUsage()
        {
            using (var iis = new IisMachine())
            {
                // "setup" is not a verb the tool knows.
                Assert.StartsWith("Usage:", Tool(iis, "setup"));
                // Run sets ExitCode only after WaitForExit, so this is the finished process's
                // code.
                Assert.Equal(1, iis.ExitCode);
            }
        }
    }
}
