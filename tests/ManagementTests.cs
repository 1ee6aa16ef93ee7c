/*
 * Exercises the InetMgr.exe program from the build folder against an installed sample machine,
 * passing a site name, an application path and "toggle". Each test asserts on the feature and task
 * lines it prints and on the enabled attribute the toggle leaves in the Monitoring web.config.
 * Installed() runs common and then install before returning the machine, which the caller disposes
 * in a using block.
 */
using System.IO;
using Xunit;

namespace Torlatix.FlexiCapture.Authentication.Tests
{
    public class ManagementTests
    {
        private const string Monitoring = "wwwroot/FlexiCapture11/Monitoring/web.config";

        /// <summary>
        /// The tool's output and exit codes are ignored; the caller owns the returned machine and
        /// must dispose it.
        /// </summary>
        private static IisMachine Installed()
        {
            var iis = new IisMachine();
            iis.Run("WebAuthenticationModuleTool.exe", "common");
            iis.Run("WebAuthenticationModuleTool.exe", "install");
            return iis;
        }

        [Fact]
        public void IisManagerShowsTheFeatureAndItsTaskTogglesTheSection()
        {
            using (IisMachine iis = Installed())
            {
                // The site name is quoted because Run joins the arguments into one command line;
                // unquoted, it would split into three arguments.
                string shown = iis.Run("InetMgr.exe", "\"Default Web Site\" /FlexiCapture11/Monitoring toggle");

                // Two blocks: the state before the toggle (enabled True, task Disable), then after
                // it (enabled False, task Enable).
                Assert.Equal("FlexiCapture Authentication: Custom, enabled True\n  Task Disable\n"
                    + "FlexiCapture Authentication: Custom, enabled False\n  Task Enable\n", shown);
                Assert.Single(iis.Select(Monitoring, "/configuration/system.webServer//TorlatixFlexiCaptureAuthentication11[@enabled='false']"));
                // A second toggle flips the section back, so the output ends in the enabled state.
                Assert.EndsWith("enabled True\n  Task Disable\n", iis.Run("InetMgr.exe", "\"Default Web Site\" /FlexiCapture11/Monitoring toggle"));
                Assert.Single(iis.Select(Monitoring, "/configuration/system.webServer//TorlatixFlexiCaptureAuthentication11[@enabled='true']"));
            }
        }

        [Fact]
        public void ALockedSectionDisablesTheTask()
        {
            using (IisMachine iis = Installed())
            {
                string appHost = Path.Combine(iis.Folder, "inetsrv/config/applicationHost.config");
                // Locks the section by editing the text of applicationHost.config. Replace matches
                // only this exact quoting and attribute order and silently does nothing otherwise.
                File.WriteAllText(appHost, File.ReadAllText(appHost).Replace(
                    "\"TorlatixFlexiCaptureAuthentication11\" overrideModeDefault=\"Allow\"", "\"TorlatixFlexiCaptureAuthentication11\" overrideModeDefault=\"Deny\""));

                string shown = iis.Run("InetMgr.exe", "\"Default Web Site\" /FlexiCapture11/Monitoring toggle");

                // The locked section shows its task as disabled together with the lock message,
                // and the value below stays true.
                Assert.Contains("  Task Disable (disabled)\n  Information: This feature is locked", shown);
                Assert.EndsWith("The task Disable is disabled.\n", shown);
                Assert.Single(iis.Select(Monitoring, "/configuration/system.webServer//TorlatixFlexiCaptureAuthentication11[@enabled='true']"));
            }
        }
    }
}
