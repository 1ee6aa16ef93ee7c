/*
 * Command-line entry point of the installer tool. It takes exactly one verb, runs the matching
 * InstallTool action and returns 0, or it prints usage and returns 1.
 */
using System;

namespace Torlatix.FlexiCapture.Authentication
{
    /// <summary>
    /// Installs the authentication module in IIS and removes it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the verb: install, uninstall or common.
        /// </summary>
        public static int Main(string[] args)
        {
            // Zero or several arguments become the empty string, which matches no case and falls
            // through to usage. Verbs are matched case-sensitively, so "Install" also prints
            // usage.
            switch (args.Length == 1 ? args[0] : "")
            {
                case "install":
                    InstallTool.Install();
                    return 0;
                case "uninstall":
                    InstallTool.Uninstall();
                    return 0;
                case "common":
                    InstallTool.CommonPart();
                    return 0;
                default:
                    Console.WriteLine("Usage: WebAuthenticationModuleTool.exe install|uninstall|common");
                    Console.WriteLine("  common     configures FlexiCapture Server and Monitoring in IIS");
                    Console.WriteLine("  install    installs the authentication module");
                    Console.WriteLine("  uninstall  removes the authentication module");
                    return 1;
            }
        }
    }
}
