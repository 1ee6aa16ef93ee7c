/*
 * Brings up a served copy of the sample machine for HTTP tests. The constructor runs common and
 * install, then starts the host bash script in the machine folder with the build folder and seed
 * file, passing ports and the registry path as environment variables. Get sends requests to the
 * HTTP port and wraps any response, error statuses included, in a Reply. Dispose runs "host stop"
 * before deleting the folder, since the deletion comes after the stopped services. Field
 * initializers run before the constructor body, so iis and port already exist when it starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace Torlatix.FlexiCapture.Authentication.Tests
{
    /// <summary>
    /// The sample IIS machine after common and install, served by its host script (database stand-in with
    /// tests/seed.txt, fastcgi-mono-server4 and nginx) on free ports.
    /// </summary>
    public class WebHost : IDisposable
    {
        private readonly IisMachine iis = new IisMachine();
        /// <summary>
        /// Only the HTTP port is kept, for the URLs in Get; the FastCGI and database ports are
        /// chosen in the constructor and not stored.
        /// </summary>
        private readonly int port = IisMachine.FreePort();

        public WebHost()
            : this(true)
        {
        }

        /// <summary>
        /// With withDatabase false, DB_PORT is "none" instead of a port number.
        /// </summary>
        internal WebHost(bool withDatabase)
        {
            iis.Run("WebAuthenticationModuleTool.exe", "common");
            iis.Run("WebAuthenticationModuleTool.exe", "install");
            var info = new ProcessStartInfo("bash", string.Format("host start {0} {1}", Path.Combine(IisMachine.Root, "build"), Path.Combine(IisMachine.Root, "tests", "seed.txt")))
            {
                WorkingDirectory = iis.Folder,
                UseShellExecute = false
            };
            info.EnvironmentVariables["HTTP_PORT"] = port.ToString();
            info.EnvironmentVariables["FASTCGI_PORT"] = IisMachine.FreePort().ToString();
            info.EnvironmentVariables["DB_PORT"] = withDatabase ? IisMachine.FreePort().ToString() : "none";
            // Points Mono's registry into the machine folder, so each host gets its own registry
            // that is deleted with it.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(iis.Folder, "registry");
            using (Process host = Process.Start(info))
            {
                // The script is awaited; a non-zero exit throws with the FastCGI log as the
                // message.
                host.WaitForExit();
                if (host.ExitCode != 0)
                {
                    throw new InvalidOperationException("The host did not start: " + File.ReadAllText(Path.Combine(iis.Folder, "run", "fastcgi.log")));
                }
            }
        }

        /// <summary>
        /// What the host wrote to standard error and output (the audit lines among it).
        /// </summary>
        public string Log
        {
            get { return File.ReadAllText(Path.Combine(iis.Folder, "run", "fastcgi.log")); }
        }

        /// <summary>
        /// GETs the path below /FlexiCapture11/Server/ with Basic credentials ("user:password") and a cookie, each optional.
        /// </summary>
        public Reply Get(string path, string credentials, string cookie)
        {
            // path is appended unescaped after Server/.
            var request = (HttpWebRequest)WebRequest.Create(string.Format("http://127.0.0.1:{0}/FlexiCapture11/Server/{1}", port, path));
            if (credentials != null)
            {
                // The Basic header is built by hand, e.g. "user:password" gives "Basic
                // dXNlcjpwYXNzd29yZA==", and it goes out on the first request without waiting for
                // a challenge.
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            }
            if (cookie != null)
            {
                request.Headers["Cookie"] = cookie;
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // Error statuses such as 401 arrive as a WebException; taking its Response lets
                // them return as a Reply instead of throwing.
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // The body is trimmed, so assertions can ignore surrounding whitespace and
                // newlines.
                return new Reply { Status = response.StatusCode, Headers = response.Headers, Body = reader.ReadToEnd().Trim() };
            }
        }

        /// <summary>
        /// A response: its status, headers and body.
        /// </summary>
        public class Reply
        {
            public HttpStatusCode Status;
            public WebHeaderCollection Headers;
            public string Body;
        }

        public void Dispose()
        {
            // The script stop is awaited before the folder it runs in is deleted.
            Process.Start(new ProcessStartInfo("bash", "host stop") { WorkingDirectory = iis.Folder, UseShellExecute = false }).WaitForExit();
            iis.Dispose();
        }
    }
}
