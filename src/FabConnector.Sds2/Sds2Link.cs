using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DesignData.SDS2;
using Microsoft.Win32;

namespace FabConnector.Sds2
{
    /// <summary>
    /// Finds the installed SDS2 and links its .NET API. Linking must happen before any other
    /// <c>DesignData.SDS2.*</c> type is named, so the only type referenced directly here is the
    /// <c>Linker</c> facade, and the methods that name it are NoInlining.
    /// </summary>
    public static class Sds2Link
    {
        /// <summary>The install a read is using. Null until <see cref="Link"/> succeeds.</summary>
        public static Install Linked { get; private set; }

        /// <summary>Which rule gave the running version its binding, for the connection screen.</summary>
        public static string LinkedBy { get; private set; } = "";

        /// <summary>The oldest release the connector reads; older versions don't have the IFC export
        /// the connector uses, so an older job is refused with an upgrade message.</summary>
        public const int MinimumSupportedMajor = 2025;

        /// <summary>Every SDS2 release running at this moment. Empty when none; no SDS2 assembly is
        /// touched.</summary>
        public static List<string> RunningReleases()
        {
            // Any failure during discovery yields an empty list, so callers never see an
            // exception.
            try { return FindRunning(FindInstalls()).Select(i => i.Release).ToList(); }
            catch { return new List<string>(); }
        }

        /// <summary>Finds and links SDS2.</summary>
        public static Outcome Link(string pinnedBinDir)
        {
            var outcome = new Outcome();
            try
            {
                var installs = FindInstalls();
                Logger.Info(installs.Count == 0
                    ? "No SDS2 installation found in the registry."
                    : "SDS2 installs found: " + string.Join(", ", installs.Select(i => i.VersionKey + " @ " + i.BinDir)));

                if (installs.Count == 0)
                    return Fail(outcome,
                        "SDS2 isn't installed on this computer.",
                        "The connector reads your SDS2 job directly, so SDS2 must be installed on the same "
                        + "computer.\n\n" + Diagnosis());

                var running = FindRunning(installs);
                Logger.Info(running.Count == 0
                    ? "No running SDS2 could be matched to an install."
                    : "Running SDS2: " + string.Join(", ", running.Select(r => r.Release)));

                // Two versions running is a blocker, and it is checked before anything else so the
                // pin cannot pick one of them and hide it.
                if (running.Count > 1)
                    return Fail(outcome,
                        "More than one version of SDS2 is open.",
                        "These SDS2 versions are running:\n  "
                        + string.Join("\n  ", running.Select(r => "SDS2 " + r.Release + " — " + r.BinDir))
                        + "\n\nThe connector reads the job you have open, so it has to know which SDS2 "
                        + "that is. Close the version you aren't sending from.");

                Install chosen;
                if (running.Count == 1)
                {
                    chosen = running[0];
                    outcome.LinkedBy = "the running SDS2";
                }
                else
                {
                    // A null setting is treated the same as an empty one.
                    var pinned = (pinnedBinDir ?? "").Trim();
                    if (pinned.Length == 0)
                    {
                        // This lets the caller tell "nothing open" apart from the other failures,
                        // which need a different fix.
                        outcome.NotRunning = true;
                        return Fail(outcome,
                            "SDS2 isn't open.",
                            "Open your job in SDS2. The connector reads the job you have open, from the "
                            + "SDS2 version you have it open in.\n\nSDS2 versions installed on this "
                            + "computer:\n  " + string.Join("\n  ",
                                installs.Select(i => "SDS2 " + i.Release)));
                    }

                    Logger.Info("Sds2.BinDirectory is set: " + pinned);
                    outcome.LinkedBy = "Sds2.BinDirectory in appsettings.json";
                    // Matching ignores case and a trailing backslash, so "C:\SDS2\2025\" and
                    // "c:\sds2\2025" are the same pin.
                    chosen = installs.FirstOrDefault(i => string.Equals(
                        i.BinDir.TrimEnd('\\'), pinned.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));

                    // The setting may predate the registry entry, or an install moved with its folder
                    if (chosen == null && Directory.Exists(pinned) && IsValid(pinned))
                        chosen = new Install { VersionKey = "(pinned)", Major = 0, BinDir = pinned };

                    if (chosen == null)
                        return Fail(outcome,
                            "The SDS2 version set in appsettings.json can't be used.",
                            "Sds2.BinDirectory is set to:" + "\n" + pinned
                            + "\n\nbut that folder doesn't hold a usable SDS2 .NET API. Correct the path, "
                            + "or clear it and open your job in SDS2 first.");
                }

                // Installs taken from the registry haven't been validated yet. Only the
                // pinned-folder fallback was checked on the way in.
                if (!IsValid(chosen.BinDir))
                    return Fail(outcome,
                        "SDS2 " + chosen.Release + " is open, but its .NET API isn't available.",
                        "SDS2 is installed at:" + "\n" + chosen.BinDir
                        + "\n\nbut that folder doesn't hold the API libraries the connector needs. "
                        + "The SDS2 .NET API may not be installed for this seat.");

                // Major 0 means the version is unknown: a folder pinned outside the registry, or a
                // key without leading digits. Those are let through rather than refused.
                if (chosen.Major > 0 && chosen.Major < MinimumSupportedMajor)
                    return Fail(outcome,
                        "SDS2 " + chosen.Release + " is too old for the connector.",
                        $"SDS2 {MinimumSupportedMajor} and newer are supported; older versions don't have the IFC "
                        + "export the connector uses."
                        + (installs.Any(i => i.Major >= MinimumSupportedMajor)
                            ? " Open your job in " + string.Join(" or ",
                                installs.Where(i => i.Major >= MinimumSupportedMajor)
                                    .Select(i => "SDS2 " + i.Release)) + " instead."
                            : ""));

                // If Linker.Link throws, the outer catch turns it into a failed Outcome, so Link
                // itself never throws.
                if (!LinkApi(chosen.BinDir))
                    return Fail(outcome,
                        "Couldn't connect to the SDS2 API.",
                        "SDS2 " + chosen.Release + " is installed at " + chosen.BinDir
                        + ", but its API couldn't be started. Check that an SDS2 API licence is available.");

                // The statics change only here. A later failed Link leaves an earlier successful
                // link in place.
                Linked = chosen;
                LinkedBy = outcome.LinkedBy;
                outcome.Ok = true;
                outcome.Linked = chosen;
                Logger.Info("SDS2 API linked: " + chosen.Release + " / " + chosen.VersionKey + " ("
                            + chosen.BinDir + "), chosen by " + outcome.LinkedBy + ".");
                return outcome;
            }
            catch (Exception ex)
            {
                Logger.Error("Linking SDS2 failed.", ex);
                return Fail(outcome, "Couldn't connect to SDS2.",
                    ex.GetType().Name + ": " + ex.Message + "\n\n" + Diagnosis());
            }
        }

        /// <summary>
        /// Newlines are flattened so each failure is one log line. The outcome is returned for
        /// chaining.
        /// </summary>
        private static Outcome Fail(Outcome o, string error, string detail)
        {
            o.Ok = false;
            o.Error = error;
            o.Detail = detail;
            Logger.Warn(error + " " + detail.Replace('\n', ' '));
            return o;
        }

        // ----- discovery -----

        /// <summary>One installed SDS2. <see cref="Major"/> is the number the registry keys by
        /// (HKLM\SOFTWARE\Design Data\SDS2, a subkey per version), which is what the connector's
        /// requirement is stated in.</summary>
        public sealed class Install
        {
            public int Major;
            /// <summary>
            /// This is the name of the release folder. For example, BinDir "D:\SDS2\2025.03\bin"
            /// gives "2025.03".
            /// </summary>
            public string Release => Path.GetFileName(InstallRoot(BinDir));
            public string VersionKey = "";
            public string BinDir = "";
        }

        /// <summary>The result of <see cref="Link"/>, with the message to show when it failed.</summary>
        public sealed class Outcome
        {
            public bool Ok;
            public Install Linked;
            public bool NotRunning;
            public string LinkedBy = "";
            public string Error = "";
            public string Detail = "";
        }

        public static List<Install> FindInstalls()
        {
            var found = new List<Install>();
            // On 64-bit Windows, 32-bit installs register under the separate 32-bit view, so both
            // views are read.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var group = hklm.OpenSubKey(@"SOFTWARE\Design Data\SDS2"))
                    {
                        if (group == null) continue;
                        foreach (var versionKey in group.GetSubKeyNames())
                        {
                            try
                            {
                                using (var k = group.OpenSubKey(versionKey))
                                {
                                    // The subkey can vanish between enumeration and open. A null
                                    // key skips that version.
                                    var bin = k?.GetValue("SDS2_BINDIR") as string;
                                    if (string.IsNullOrWhiteSpace(bin)) continue;
                                    bin = bin.Trim();
                                    // Both registry views can list the same folder. The 64-bit
                                    // view is scanned first, so its entry is kept and the 32-bit
                                    // duplicate is dropped.
                                    if (found.Any(x => string.Equals(x.BinDir, bin, StringComparison.OrdinalIgnoreCase)))
                                        continue;
                                    // Only the leading digits of the key name count, so a key
                                    // "2025.1" gives 2025. A key that starts with no digit fails
                                    // the parse and gives 0, which later skips the too-old check.
                                    int.TryParse(new string(versionKey.TakeWhile(char.IsDigit).ToArray()), out var major);
                                    found.Add(new Install { VersionKey = versionKey, Major = major, BinDir = bin });
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one view is logged and the other view is still scanned.
                    Logger.Warn(string.Format("Registry scan ({0}) failed: {1}", view, ex.Message));
                }
            }
            // Newest major first, then key name descending, so the install list in messages and
            // the order of FindRunning's matches are stable from run to run.
            return found
                .OrderByDescending(x => x.Major)
                .ThenByDescending(x => x.VersionKey, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Which installed SDS2 has a process running from its folder. Installs with a window
        /// up are preferred over those without.</summary>
        public static List<Install> FindRunning(List<Install> installs)
        {
            var seen = new List<Install>();
            var open = new List<Install>();
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // The connector's own process is skipped so it is never counted as a running
                    // SDS2 when it sits under an install folder.
                    if (p.Id == self) continue;
                    var image = ProcessImage.PathOf(p.Id);
                    if (image == null) continue;
                    // The trailing backslash keeps a root such as "C:\SDS2 2025" from matching an
                    // image under "C:\SDS2 2025.1\". Installs are sorted newest first, so if roots
                    // nest, the newest match wins.
                    var match = installs.FirstOrDefault(i =>
                        image.StartsWith(InstallRoot(i.BinDir) + @"\", StringComparison.OrdinalIgnoreCase));
                    if (match == null) continue;

                    bool hasWindow = false;
                    // Reading MainWindowHandle can throw for a process that has exited or can't be
                    // queried. That process is then treated as having no window.
                    try { hasWindow = p.MainWindowHandle != IntPtr.Zero; } catch { }
                    if (!seen.Contains(match)) seen.Add(match);
                    if (hasWindow && !open.Contains(match)) open.Add(match);
                }
                catch { }
                finally { p.Dispose(); }
            }
            // A job can only be open in a version whose window is up.
            return open.Count > 0 ? open : seen;
        }

        /// <summary>The release folder. A .NET API pinned at SDS2's own bin folder resolves one level
        /// up; the registry's SDS2_BINDIR is the App folder directly.</summary>
        private static string InstallRoot(string binDir)
        {
            // Both slash kinds are trimmed before the "bin" test, so "…\2025\bin\" resolves to
            // "…\2025". When there is no parent folder, the path is used as is.
            var p = binDir.Trim().TrimEnd('\\', '/');
            return string.Equals(Path.GetFileName(p), "bin", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(p) ?? p
                : p;
        }

        private static string Diagnosis()
        {
            try
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var seen = Directory.Exists(root) ? Directory.GetDirectories(root, "SDS2*") : new string[0];
                return seen.Length == 0
                    ? "No SDS2 installation was found under Program Files."
                    : "SDS2 folders found:\n  " + string.Join("\n  ", seen);
            }
            catch (Exception ex) { return "Couldn't check for SDS2: " + ex.Message; }
        }

        // The links are NoInlining so the JIT does not reach Linker just by compiling their caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsValid(string binDir)
        {
            // Any exception from the check counts as "not a usable install".
            try { return Linker.IsValidInstallation(binDir); }
            catch (Exception ex) { Logger.Warn("IsValidInstallation(" + binDir + ") threw: " + ex.Message); return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool LinkApi(string binDir) { return Linker.Link(binDir); }
    }
}
