using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Torlatix.FlexiCapture.Authentication.Tests
{
    /// <summary>
    /// The database stand-in (build/SqlServer.exe) on a free port with tests/seed.txt, and the registry setting
    /// that points DBManager at it (Mono's file registry, in a folder of its own).
    /// </summary>
    public sealed class Database : IDisposable
    {
        public const string Login = "flexicapture", Password = "fc-secret";

        private readonly Process server;

        static Database()
        {
            // The static constructor runs before any registry access in this class. Each run gets
            // an empty registry folder, so settings from earlier runs don't carry over.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N")));
        }

        public Database()
        {
            // The port is free only when checked; another process could take it before the server
            // binds.
            Port = IisMachine.FreePort();
            string seed = Path.Combine(IisMachine.Root, "tests", "seed.txt");
            server = Process.Start(new ProcessStartInfo("mono", string.Format("{0} {1} {2} {3} {4}",
                Path.Combine(IisMachine.Root, "build", "SqlServer.exe"), Port, Login, Password, seed)) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, taken here as the sign that it is
            // listening.
            server.StandardOutput.ReadLine();
            Configure(ConnectionString(Password));
        }

        public int Port { get; private set; }

        public string ConnectionString(string password)
        {
            return string.Format("Data Source=127.0.0.1,{0};User ID={1};Password={2}", Port, Login, password);
        }

        /// <summary>
        /// Writes the registry value DBConnectionString, or deletes it when null.
        /// </summary>
        public static void Configure(string connectionString)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\TORLATIX\FlexiCapture\11.0\WebServices"))
            {
                if (connectionString == null)
                {
                    // With false, a value that is already absent is not an error.
                    key.DeleteValue("DBConnectionString", false);
                }
                else
                {
                    key.SetValue("DBConnectionString", connectionString);
                }
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }
}
