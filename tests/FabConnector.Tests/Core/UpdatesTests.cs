/*
 * Runs Updates.Check against a version file served on loopback by a listener that answers one
 * request. It then checks when an update is offered, when it is required and when no offer comes
 * back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace FabConnector.Tests.Core
{
    public class UpdatesTests
    {
        // Serves one version file on a free loopback port and checks against it.
        static async Task<UpdateOffer> CheckAgainst(string versionFile)
        {
            // Binding to port 0 lets the system pick a free port, which is read and released so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var url = $"http://127.0.0.1:{port}/latest.json";
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers exactly one request with the given body; awaiting this after Check surfaces
            // any error from serving.
            var serve = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(versionFile);
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            var offer = await Updates.Check(new ConnectorSettings { UpdateUrl = url });
            await serve;
            return offer;
        }

        [Fact]
        public async Task ANewerVersionIsOfferedAndRequiredBelowTheMinimum()
        {
            // "0.30" comes back as "v0.30" and the minimum "v0.26" makes it required, while a
            // minimum of "0.20" does not. The current version, "0.9.x" and a body that isn't JSON
            // all give null.
            var offer = await CheckAgainst("{\"version\":\"0.30\",\"minimum\":\"v0.26\",\"url\":\"https://downloads.example/fc.msi\",\"notes\":\"Faster reads\"}");
            Assert.Equal("v0.30", offer.Version);
            Assert.True(offer.Required);
            Assert.Equal("Faster reads", offer.Latest.Notes);

            Assert.False((await CheckAgainst("{\"version\":\"v0.26\",\"minimum\":\"0.20\"}")).Required);
            Assert.Null(await CheckAgainst("{\"version\":\"" + AppInfo.Version + "\"}"));
            Assert.Null(await CheckAgainst("{\"version\":\"0.9.x\"}"));
            Assert.Null(await CheckAgainst("not json"));
            Assert.Equal("0.25", Updates.Normalize(" V0.25 "));
        }
    }
}
