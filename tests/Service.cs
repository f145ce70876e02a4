/*
 * Starts the connector as a mono-service child process on a fresh copy of the built output folder.
 * The settings given, plus the port, are written into the copy's .exe.config before start. The
 * constructor then waits up to 30 seconds for the event log to say the service is listening for
 * scans. Tests use Get and Post on /api with the xpe_ccure header, and they read Data and Log from
 * the copy's folder. Dispose stops a still-running process with SIGTERM and deletes the folder, so
 * each instance keeps its own port, lock file, data file and log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CCUREConnectorService.Tests
{
    /// <summary>
    /// The service as its users run it: mono-service --no-daemon on a copy of the output folder,
    /// with its own port, lock file and event log folder, and the settings given.
    /// </summary>
    public class Service : IDisposable
    {
        public const string Header = "<AUTHENTICATION_HEADER_VALUE>";
        /// <summary>
        /// The output folder comes from the assembly's ServiceDir metadata. First throws if that
        /// attribute is absent.
        /// </summary>
        private static readonly string Output = typeof(Service).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ServiceDir").Value;

        /// <summary>
        /// A new GUID-named temp folder per instance keeps parallel services from sharing data,
        /// lock or log files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ccure-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process process;
        private readonly HttpClient client = new HttpClient();

        public Service() : this(new Dictionary<string, string>()) { }

        internal Service(Dictionary<string, string> settings, int port = 0, bool serverUp = true)
        {
            // A port passed in is used as given, which lets a test hand over a port it already
            // holds. Otherwise FreePort asks the system for one.
            Port = port != 0 ? port : FreePort();
            settings["connectorServicePort"] = Port.ToString();
            Directory.CreateDirectory(Dir);
            foreach (string file in Directory.GetFiles(Output))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            // Moving the data file aside makes the service's connect at startup fail. A test can
            // move it back to bring the server up.
            if (!serverUp)
                File.Move(DataFile, DataFile + ".down");
            string config = Path.Combine(Dir, "CCUREConnectorService.exe.config");
            XDocument doc = XDocument.Load(config);
            foreach (var setting in settings)
                doc.Descendants("add").Single(e => (string)e.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
            doc.Save(config);

            // --no-daemon keeps mono-service in the foreground, so this Process is the service
            // itself and its exit can be awaited. The -d and -l options point the working
            // directory and lock file into this copy's folder.
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -d:{Dir} -l:{Dir}/lock CCUREConnectorService.exe")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // This makes Mono's EventLog write entries as files under the copy's log folder, which
            // is where Log reads them.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Dir, "log");
            process = Process.Start(start);
            // Reading both redirected streams keeps the child from blocking on a full pipe. No
            // handler is attached, so the lines are discarded.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // 300 polls of 100 ms give at most 30 seconds. The loop also ends when the process
            // exits, so a service that failed to start returns here without an error.
            for (int i = 0; i < 300 && !process.HasExited && !Log().Contains("listening for scans"); i++)
                Thread.Sleep(100);
        }

        public string DataFile => Path.Combine(Dir, "ccure-server.json");
        /// <summary>
        /// Each read parses the file anew, so a test keeps one JObject to assert against a single
        /// snapshot.
        /// </summary>
        public JObject Data => JObject.Parse(File.ReadAllText(DataFile));
        public bool WaitForExit() => process.WaitForExit(30000);

        /// <summary>The event log's entries, oldest first.</summary>
        public string Log()
        {
            string folder = Path.Combine(Dir, "log", "CCUREConnector Log");
            if (!Directory.Exists(folder))
                return "";
            // Entry files are numbered, so they are sorted by their number: 10.log comes after
            // 9.log, which plain string order would reverse. A file name that is not a number
            // makes int.Parse throw.
            return string.Join("\n", Directory.GetFiles(folder, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Select(File.ReadAllText));
        }

        public HttpResponseMessage Get(string header = Header)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{Port}/api");
            if (header != null)
                request.Headers.Add("xpe_ccure", header);
            // A null header sends the request without xpe_ccure, which the health-check test uses
            // to get a refusal.
            return client.SendAsync(request).Result;
        }

        public (HttpStatusCode Status, JObject Reply) Post(object scan, string header = Header)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:{Port}/api")
            {
                Content = new StringContent(scan as string ?? JObject.FromObject(scan).ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("xpe_ccure", header);
            HttpResponseMessage response = client.SendAsync(request).Result;
            // JObject.Parse requires the reply body to be a JSON object, whatever the status.
            return (response.StatusCode, JObject.Parse(response.Content.ReadAsStringAsync().Result));
        }

        /// <summary>Stops the service as the service control manager would: SIGTERM.</summary>
        public void Stop()
        {
            // kill -TERM delivers SIGTERM, and the assertion requires the process to exit within
            // WaitForExit's 30 seconds.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            Assert.True(WaitForExit());
        }

        public void Dispose()
        {
            // Stop is only called while the process runs, so a service that exited on its own is
            // not signalled.
            if (!process.HasExited)
                Stop();
            client.Dispose();
            Directory.Delete(Dir, true);
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released before the service starts.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
