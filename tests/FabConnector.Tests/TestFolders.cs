using System;
using System.IO;

namespace FabConnector.Tests
{
    /// <summary>Scratch folders, and a user folder and registry of the tests' own: what the connector
    /// keeps under LocalApplicationData (Mono reads XDG_DATA_HOME for it) and the SDS2 installs it
    /// finds in HKLM (Mono's registry, at MONO_REGISTRY_PATH) never touch the real ones.</summary>
    internal static class TestFolders
    {
        /// <summary>
        /// Field initializers run before the static constructor body, so Home already exists when
        /// it is used there.
        /// </summary>
        public static readonly string Home = Fresh("home");

        static TestFolders()
        {
            // Both are set in the static constructor, so they are in place before the first use of
            // any member of this class.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Fresh("registry"));
        }

        public static string Fresh(string name)
        {
            // The random 8-character suffix keeps repeated and parallel runs out of each other's
            // folders.
            var path = Path.Combine(Path.GetTempPath(), "fabconnector-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
