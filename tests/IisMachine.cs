using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torlatix.FlexiCapture.Authentication.Tests
{
    /// <summary>
    /// A fresh copy of the sample IIS machine (stubs/iis), made the current folder.
    /// </summary>
    public sealed class IisMachine : IDisposable
    {
        /// <summary>
        /// Root is the parent of the folder that holds the test binaries.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

        private readonly string previous = Environment.CurrentDirectory;

        public IisMachine()
        {
            Folder = Path.Combine(Path.GetTempPath(), "iis-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "stubs", "iis"), "*", SearchOption.AllDirectories))
            {
                // Appending the relative part, with its leading separator, keeps the layout:
                // stubs/iis/inetsrv/config/x becomes Folder/inetsrv/config/x.
                string target = Folder + file.Substring(Path.Combine(Root, "stubs", "iis").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // The current directory belongs to the whole process, which is why test
            // parallelization is disabled for the assembly.
            Environment.CurrentDirectory = Folder;
        }

        public string Folder { get; private set; }

        /// <summary>
        /// Runs the program of the build folder with the arguments on this machine, as a user does; returns what it printed.
        /// </summary>
        public string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(Root, "build", program) + " " + arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(info))
            {
                // Reading to the end before WaitForExit prevents a deadlock when the child fills
                // the output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // ExitCode holds the exit code of the last Run only.
                ExitCode = process.ExitCode;
                return output;
            }
        }

        public int ExitCode { get; private set; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The elements at the XPath in the file (a path below the machine's folder).
        /// </summary>
        public XElement[] Select(string file, string xpath)
        {
            return XDocument.Load(Path.Combine(Folder, file)).XPathSelectElements(xpath).ToArray();
        }

        public void Dispose()
        {
            // The previous directory is restored before the folder is deleted, so the process does
            // not stay in a removed directory.
            Environment.CurrentDirectory = previous;
            Directory.Delete(Folder, true);
        }
    }
}
