using System;
using System.IO;

namespace FabConnector.Tests
{
    /// <summary>Scratch folders, and a user folder of the tests' own: what the connector keeps
    /// under LocalApplicationData (Mono reads XDG_DATA_HOME for it) never touches the real one.</summary>
    internal static class TestFolders
    {
        public static readonly string Home = Fresh("home");

        static TestFolders() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);

        public static string Fresh(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "fabconnector-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
