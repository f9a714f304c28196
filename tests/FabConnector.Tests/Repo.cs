/*
 * Locates the repository root and build configuration from the test assembly's folder, finds a
 * free loopback port and stops processes the tests launched.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FabConnector.Tests
{
    /// <summary>Where the solution's other builds are, seen from this test assembly
    /// (tests/FabConnector.Tests/bin/&lt;configuration&gt;/net48).</summary>
    internal static class Repo
    {
        static readonly string Bin = Path.GetDirectoryName(typeof(Repo).Assembly.Location);
        /// <summary>
        /// Bin's parent is the configuration folder, so its name is the configuration.
        /// </summary>
        public static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Bin));
        /// <summary>
        /// Five levels up from net48: configuration, bin, FabConnector.Tests, tests, then the root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", ".."));

        public static string In(params string[] parts) => Path.Combine(Root, Path.Combine(parts));

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Stops a process the tests started, and what it started.</summary>
        public static void Stop(Process p)
        {
            // Waits up to five seconds after the kill; any error is swallowed, so cleanup from a
            // Dispose never throws.
            try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { }
            p.Dispose();
        }
    }
}
