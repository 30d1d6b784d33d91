/*
 * Checks that Updater.CheckAsync compares the current version with the manifest at the URL taken
 * from an environment variable, and that a failed fetch comes back in Error rather than as an
 * exception.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ZalriBex.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public async Task ManifestVersionDecidesAndFailuresComeBackAsError()
        {
            // Binding to port 0 lets the OS choose a free port, which is released again so that
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // This environment variable is process-wide and must be set before the first
            // CheckAsync call.
            Environment.SetEnvironmentVariable("ZALRIBEX_UPDATE_URL", $"http://127.0.0.1:{port}/latest.json");

            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // Every request gets the same manifest; disposing the listener later ends this
                // loop.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        var ctx = await server.GetContextAsync();
                        ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"version\":\"1.2.0\",\"url\":\"http://dl/\",\"notes\":\"修复\"}"));
                        ctx.Response.Close();
                    }
                });

                var info = await Updater.CheckAsync("1.1.0");
                Assert.Equal(("", true, "1.2.0", "http://dl/", "修复"), (info.Error, info.HasUpdate, info.Latest, info.Url, info.Notes));
                // A version equal to the manifest's is not an update.
                Assert.False((await Updater.CheckAsync("1.2.0")).HasUpdate);
            }

            // The listener is closed by now, so the request fails.
            var failed = await Updater.CheckAsync("1.1.0");
            Assert.NotEqual("", failed.Error);
            Assert.False(failed.HasUpdate);
        }
    }
}
