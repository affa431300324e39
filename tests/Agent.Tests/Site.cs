/*
 * Starts the example site as a child process through its run script and blocks until the site
 * answers. The site gets a fresh home folder holding agent.config, and the port, home and
 * collector file are passed to it as environment variables. Tests send requests through Get, and
 * Dispose stops the script and its servers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace Agent.Tests
{
    /// <summary>
    /// The example site (examples/aspnet) served by fastcgi-mono-server4 behind nginx, started with
    /// its run script on a free port, with a home folder of its own.
    /// </summary>
    public class Site : IDisposable
    {
        private readonly Process process;

        public string CollectorPath { get; }
        public HttpClient Client { get; }

        public Site(string appSettings)
        {
            string home = Path.Combine(Path.GetTempPath(), "valvavio-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "agent.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" + appSettings + "</appSettings></configuration>");
            CollectorPath = Path.Combine(home, "collector.json");

            // Port 0 lets the OS pick a free loopback port; the listener is then stopped so the
            // run script can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until it reaches the folder that holds
            // examples/aspnet/run.sh.
            while (!File.Exists(Path.Combine(root, "examples", "aspnet", "run.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            var start = new ProcessStartInfo("bash", Path.Combine(root, "examples", "aspnet", "run.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["VALVAVIO_HOME_APM_DOTNET"] = home;
            start.EnvironmentVariables["VALVAVIO_COLLECTOR"] = CollectorPath;
            process = Process.Start(start);

            Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
            // Polls / every half second for up to three minutes; a refused connection surfaces
            // from Result as an AggregateException and only means the site is not up yet.
            for (DateTime until = DateTime.UtcNow.AddMinutes(3); ; Thread.Sleep(500))
            {
                try
                {
                    if (Client.GetAsync("/").Result.StatusCode == HttpStatusCode.OK)
                    {
                        break;
                    }
                }
                catch (AggregateException)
                {
                }
                // A script that has exited will never answer, so this fails at once instead of
                // waiting out the deadline.
                if (DateTime.UtcNow > until || process.HasExited)
                {
                    throw new InvalidOperationException("The example site did not start on port " + port);
                }
            }
        }

        public HttpResponseMessage Get(string path, params string[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            // Headers come as name and value pairs, so an odd count throws
            // IndexOutOfRangeException.
            for (int i = 0; i < headers.Length; i += 2)
            {
                request.Headers.Add(headers[i], headers[i + 1]);
            }
            return Client.SendAsync(request).Result;
        }

        public void Dispose()
        {
            Client.Dispose();
            // SIGTERM: the run script then stops nginx and fastcgi-mono-server4.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            // Waits for the script itself to end, so its cleanup is over when Dispose returns.
            process.WaitForExit();
        }
    }
}
