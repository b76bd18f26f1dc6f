/*
 * End-to-end tests that build the real web host through Program on a free loopback port, post
 * event batches to its root path and talk to its SignalR hub at /forwarderHub. Messages the hub
 * sends as RECEIVE_MESSAGE are buffered in a channel per connection and read back with a time
 * limit. Parallel test runs are turned off for the assembly because tests swap the shared
 * LoggingContext.Current and Console.Out.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Meldanix.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meldanix.Diagnostics.NTService.Tests
{
    public class ServiceTests
    {
        private static readonly HttpClient Http = new HttpClient();

        private static string FreeUrl()
        {
            // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
            // host under test can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}";
        }

        private static async Task<(IWebHost host, string url)> StartHost(params string[] args)
        {
            var url = FreeUrl();
            var host = Program.CreateWebHostBuilder(args.Concat(new[] { "--urls", url }).ToArray()).Build();
            await host.StartAsync();
            return (host, url);
        }

        private static async Task<(HubConnection connection, Channel<string> received)> Connect(string url)
        {
            // Unbounded, so messages that arrive before the test reads them are kept.
            var received = Channel.CreateUnbounded<string>();
            var connection = new HubConnectionBuilder().WithUrl(url + "/forwarderHub").Build();
            connection.On<string>(Constants.RECEIVE_MESSAGE, message => received.Writer.TryWrite(message));
            // The tests below expect this to throw HttpRequestException while the server is not
            // yet up or when the hub is not mapped.
            await connection.StartAsync();
            return (connection, received);
        }

        private static async Task<string> Next(Channel<string> received)
        {
            // A message that never comes cancels the read after ten seconds, so the test fails
            // with OperationCanceledException instead of hanging.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                return await received.Reader.ReadAsync(timeout.Token);
            }
        }

        /// <summary>
        /// EnsureSuccessStatusCode throws on any non-success status, so a rejected post fails the
        /// test.
        /// </summary>
        private static async Task Post(string url, string body)
        {
            (await Http.PostAsync(url + "/", new StringContent(body))).EnsureSuccessStatusCode();
        }

        [Fact]
        public async Task ConsoleStart_RelaysPostedBodiesToHub_DropsEmptyBody()
        {
            var url = FreeUrl();
            // Main is started without being awaited; the loop below waits until the hub answers.
            _ = Task.Run(() => Program.Main(new[] { Constants.CONSOLE_KEY, "--urls", url }));
            HubConnection connection = null;
            Channel<string> received = null;
            // Up to 100 failed connects are swallowed, 200 ms apart, about 20 seconds in all; on
            // the 101st the filter is false and the exception fails the test.
            for (var attempt = 0; connection == null; attempt++)
            {
                try
                {
                    (connection, received) = await Connect(url);
                }
                catch (HttpRequestException) when (attempt < 100)
                {
                    await Task.Delay(200);
                }
            }

            // If the empty body were relayed, an empty message would be read first and the
            // assertion below would fail.
            await Post(url, "");
            await Post(url, "from console start");

            Assert.Equal("from console start", await Next(received));
        }

        [Fact]
        public async Task DiagnosticsConsoleOff_HubIsNotMapped()
        {
            var (host, url) = await StartHost("--AllowDiagnosticsConsole", "false");
            using (host)
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => Connect(url));
                // Only the hub is gone: posting to the root still returns success.
                await Post(url, "still accepted");
                await host.StopAsync();
            }
        }

        [Fact]
        public async Task HubForwardMessage_ReachesEveryClient()
        {
            var (host, url) = await StartHost();
            using (host)
            {
                var (sender, sent) = await Connect(url);
                var (other, received) = await Connect(url);

                // The sender gets its own message back as well as the other client.
                await sender.InvokeAsync("ForwardMessage", "from a client");

                Assert.Equal("from a client", await Next(sent));
                Assert.Equal("from a client", await Next(received));
                await sender.DisposeAsync();
                await other.DisposeAsync();
                await host.StopAsync();
            }
        }

        [Fact]
        public async Task PostedBatch_IsLoggedToSinks_ExceptEventsForwardedHere()
        {
            // The first MessageForwarder made in a process replaces the context it reads the IP from.
            LoggingContext.Current = new LoggingContext();
            var serverIP = LoggingContext.Current.ServerIPAddress;
            var (host, url) = await StartHost("--AllowForwarding", "true");
            var output = new StringWriter();
            var original = Console.Out;
            // The stub sink writes each event as one JSON line to Console.Out, so swapping it in
            // captures the forwarded events.
            Console.SetOut(output);
            try
            {
                await Post(url, "[{\"Message\":\"a\",\"LogLevel\":\"Warning\"}," +
                                "{\"RenderedMessage\":\"{\\\"Message\\\":\\\"b\\\",\\\"Profile\\\":\\\"p\\\"}\"}," +
                                $"{{\"Message\":\"c\",\"ForwardedBy\":[\"{serverIP}\"]}}]");
            }
            finally
            {
                Console.SetOut(original);
                await host.StopAsync();
                host.Dispose();
            }

            // Only JSON lines that carry ForwardedBy are kept, which leaves out the host's own log
            // lines.
            var events = output.ToString().Split('\n').Where(line => line.StartsWith("{"))
                               .Select(JObject.Parse).Where(e => e["ForwardedBy"] != null)
                               .ToDictionary(e => (string)e["Message"]);
            Assert.Equal("Warning", (string)events["a"]["LogLevel"]);
            Assert.Equal("undefined", (string)events["a"]["Profile"]);
            Assert.Equal(new[] { serverIP }, events["a"]["ForwardedBy"].ToObject<string[]>());
            // b has only RenderedMessage, so its nested JSON supplies Message and Profile, and
            // with no LogLevel it goes out at Information.
            Assert.Equal("Information", (string)events["b"]["LogLevel"]);
            Assert.Equal("p", (string)events["b"]["Profile"]);
            Assert.Equal(new[] { serverIP }, events["b"]["ForwardedBy"].ToObject<string[]>());
            // c already names this server in ForwardedBy, so it is not logged again.
            Assert.False(events.ContainsKey("c"));
        }
    }
}
