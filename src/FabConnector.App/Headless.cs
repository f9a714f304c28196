/*
 * Runs an export, and optionally a publish, with no window. It checks the flags, loads settings
 * and logging, and reads the model synchronously through ReaderHost. It then finishes the release,
 * optionally writes it as JSON, and prints a summary and any problems. When publishing, it signs
 * in with the saved session or a device-code sign-in. It then sends either to a model source, when
 * --source is given, or to a company inbox. The exit code is 0 on success, 1 for a failed read, a
 * refused release or a failed send, and 2 for bad usage or a destination that does not match
 * exactly one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FabConnector.App
{
    /// <summary>
    /// No window: the sign-in, the release, the next job.
    /// <para>
    /// A script can call this; nobody has to open a GUI, read it and click
    /// through it.
    /// </para>
    /// </summary>
    internal static class Headless
    {
        /// <summary>
        /// --export-release writes the release to a file. --publish-release also
        /// sends it to TorteVo, using the sign-in saved on this machine (or
        /// starting one).
        /// </summary>
        public static bool Requested(string[] args)
        {
            // Matches exact tokens in any position; the flag values are checked later, in Run.
            return args.Any(a => a == "--export-release" || a == "--publish-release");
        }

        /// <summary>
        /// Returns the token after the first occurrence of the flag. A flag given last has no
        /// value, so {"--system", "x", "--out"} gives null for "--out".
        /// </summary>
        private static string Arg(string[] a, string name)
        {
            int i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        public static int Run(string[] args)
        {
            // A WinExe gets no console of its own; attach to the caller's so the
            // output and errors below reach the script that started it. Under Mono there
            // is no kernel32 to ask, and the console already is the caller's.
            try { AttachConsole(-1); }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException) { }

            // A missing --system becomes "", which fails the membership check below. --out is
            // required only when nothing is published.
            bool publish = args.Contains("--publish-release");
            string system = Arg(args, "--system") ?? "";
            string outFile = Arg(args, "--out");
            if (!Systems.All.Contains(system) || (!publish && string.IsNullOrWhiteSpace(outFile)))
            {
                Console.Error.WriteLine(
                    "usage: --export-release --system sds2|tekla|solidworks --out <file.json> " +
                    "[--job \"<name>\"] [--sequences \"1,2\"] [--phases \"1,2\"] [--selection] " +
                    "[--purpose …] [--label …] [--transmittal …] [--notes …]\n" +
                    "       --publish-release --system … [--to <company id>] [--from <company id>] [--out <file.json>] [...]\n" +
                    "       --publish-release --system … --code FC-XXXX-XXXX [--from <company id>] [...]\n" +
                    "       --publish-release --system … --source <model source id> [--company <id>] [...]");
                return 2;
            }

            // Settings and logging start only after the usage check, so a usage error exits with
            // code 2 before either is touched.
            AppSettings settings = AppSettings.Load();
            Logger.Init(settings.Export.LogDirectory, "headless");

            // A script that publishes must fail now with its exit code when
            // there is nothing to publish to.
            if (publish && string.IsNullOrWhiteSpace(settings.TorteVo.ResolvedBaseUrl))
            {
                Console.Error.WriteLine(
                    "FAILED: no TorteVo address is configured (appsettings.json), so nothing can be published.");
                return 2;
            }

            ReleaseContract.Options options = new ReleaseContract.Options
            {
                Purpose = Arg(args, "--purpose") ?? "for_fabrication",
                Label = Arg(args, "--label") ?? "",
                TransmittalNo = Arg(args, "--transmittal"),
                Notes = Arg(args, "--notes"),
            };
            // The purpose is validated before the model is read, so a typo fails at once instead
            // of after a long read.
            if (!ReleaseContract.Purposes.Contains(options.Purpose))
            {
                Console.Error.WriteLine("--purpose must be one of: " + string.Join(", ", ReleaseContract.Purposes));
                return 2;
            }

            string seqArg = Arg(args, "--sequences");
            // Empty entries are dropped and the sequences stay strings: " 1, ,2" gives ["1", "2"].
            var sequences = seqArg == null ? null
                : seqArg.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // --phases: a comma-separated list of phase numbers.
            string phArg = Arg(args, "--phases");
            // Entries that do not parse become -1 and are filtered out with any negative number:
            // "1,x,-3,4" gives [1, 4].
            var phases = phArg == null ? null
                : phArg.Split(',').Select(s => int.TryParse(s.Trim(), out int p) ? p : -1).Where(p => p >= 0).ToList();

            // Scope precedence: --selection first, then a non-empty sequence list, then a
            // non-empty phase list, else the full model. Both lists are passed whatever the scope.
            // Only "log" messages from the reader are echoed to standard output.
            ReadResult result = ReaderHost.ReadAsync(new ReadRequest
            {
                System = system,
                Scope = args.Contains("--selection") ? "selection"
                      : sequences?.Count > 0 ? "sequences"
                      : phases?.Count > 0 ? "phases"
                      : "full_model",
                Sequences = sequences,
                Phases = phases,
                ExpectedModel = Arg(args, "--job"),
                OutputDirectory = Path.Combine(settings.Export.ResolvedOutputDirectory, system),
                MaxMembersForTest = settings.Connector.MaxMembersForTest,
                Sds2DataDirectory = settings.Sds2.DataDirectory,
                Sds2BinDirectory = settings.Sds2.BinDirectory,
                ExportIfc = false,
            }, m => { if (m.Type == "log") Console.WriteLine(m.Message); }, CancellationToken.None).GetAwaiter().GetResult();

            // A read that reports success but returns no release is treated as a failure too.
            if (!result.Ok || result.Release == null)
            {
                Console.Error.WriteLine("FAILED: " + result.Error);
                return 1;
            }

            ReleaseContract.Release release = ReleaseContract.Finish(result.Release, options);
            string json = ReleaseContract.ToJson(release, true);

            if (outFile != null)
            {
                // A relative --out is resolved against the working directory, and its parent
                // folder is created if missing.
                outFile = Path.GetFullPath(outFile);
                Directory.CreateDirectory(Path.GetDirectoryName(outFile));
                File.WriteAllText(outFile, json);
                Console.WriteLine("wrote " + outFile);
            }

            // Copies are summed occurrences, and parts and fasteners are per-member quantities
            // times occurrences. For example, one mark with 2 occurrences and part quantities 3
            // and 1 counts as 2 copies and 8 parts.
            Console.WriteLine(
                $"  {release.Members.Count} marks, {release.Members.Sum(m => m.Occurrences.Count)} copies, " +
                $"{release.Members.Sum(m => m.Parts.Sum(p => p.QuantityPerMember) * m.Occurrences.Count)} parts, " +
                $"{release.Members.Sum(m => m.Fasteners.Sum(f => f.QuantityPerMember) * m.Occurrences.Count)} fasteners, " +
                $"{release.Drawings.Count} drawings; complete={release.Fidelity.Complete}");
            foreach (string w in release.Fidelity.Warnings) Console.WriteLine("  warning: " + w);

            // A release TorteVo would refuse is not one to print as success.
            List<string> problems = ReleaseContract.Problems(release);
            // Problems are printed either way, but they only stop a publish; an export-only run
            // still exits 0 after writing the file.
            if (problems.Count > 0)
            {
                foreach (string p in problems) Console.Error.WriteLine("  problem: " + p);
                if (publish)
                {
                    Console.Error.WriteLine("FAILED: TorteVo would refuse this release; nothing was sent.");
                    return 1;
                }
            }

            if (!publish) return 0;

            // Every destination flag is its own parameter; an ID typed into one
            // can never land in the other.
            string source = Arg(args, "--source");
            // Any --source selects the model-source path and ignores --to and --code; without it,
            // the inbox path uses --to, --from or --code.
            return source != null
                ? Publish(settings, json, system, source, Arg(args, "--company")).GetAwaiter().GetResult()
                : SendToInbox(
                    settings,
                    json,
                    toCompanyId: Arg(args, "--to"),
                    fromCompanyId: Arg(args, "--from"),
                    sendCode: Arg(args, "--code")).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Use the saved sign-in; if it was signed out elsewhere, start one.
        /// "Sign me in" is this flag's purpose, not an error to stop at.
        /// </summary>
        private static async Task<(TorteVoClient client, ConnectorSession session, ConnectorMe me)> Connect(
            string baseUrl, string system = null)
        {
            // Load gives null when no session is saved for this address, and then a sign-in starts
            // at once.
            ConnectorSession session = ConnectorSession.Load(baseUrl)
                                    ?? await SignIn(baseUrl);
            var client = new TorteVoClient(baseUrl, session.Token);
            // Only a signed-out answer triggers one fresh sign-in. Any other error, or a second
            // signed-out answer after the new sign-in, propagates to the caller's catch.
            try { return (client, session, await client.Me(system)); }
            catch (SignedOutException) { ConnectorSession.Forget(baseUrl); }

            session = await SignIn(baseUrl);
            client = new TorteVoClient(baseUrl, session.Token);
            return (client, session, await client.Me(system));
        }

        // --source <id> names the model source, and --company <id> narrows it
        // to one company. Misses and ambiguities list the exact pairs to put on
        // the command line; nothing is sent until exactly one destination matches.
        private static async Task<int> Publish(AppSettings settings, string json, string system,
                                               string sourceId, string companyId)
        {
            string baseUrl = settings.TorteVo.ResolvedBaseUrl;
            Console.WriteLine("TorteVo: " + settings.TorteVo.TargetDescription);
            try
            {
                var (client, session, me) = await Connect(baseUrl, system);
                Console.WriteLine($"signed in as {me.User}");

                // A null companyId matches any company, so without --company one source shared by
                // two companies is ambiguous.
                var matches = me.Targets
                    .Where(t => t.ModelSourceId == sourceId && (companyId == null || t.CompanyId == companyId))
                    .ToList();
                if (matches.Count != 1)
                {
                    Console.Error.WriteLine(matches.Count == 0
                        ? "FAILED: no model source you can publish to matches. Destinations available:"
                        : "Several destinations match: choose one with --company <id>:");
                    // Every available target is listed, not just the matches, so the user can copy
                    // a working --source/--company pair.
                    foreach (PublishTarget t in me.Targets)
                        Console.Error.WriteLine($"  --source {t.ModelSourceId} --company {t.CompanyId}" +
                                                $"   {t.ProjectName} > {t.ModelSourceName} (as {t.CompanyName}, {t.Role})");
                    return 2;
                }
                PublishTarget target = matches[0];

                Console.WriteLine($"publishing to {target.ProjectName} > {target.ModelSourceName} as {target.CompanyName} ({target.Role})");
                // The idempotency key is computed from the chosen target and the exact JSON being
                // sent.
                ReleaseInfo release = await client.Publish(
                    target.ModelSourceId, target.CompanyId, json,
                    TorteVoClient.IdempotencyKey(target, json));
                Logger.Info("Headless publish SUCCEEDED -> " + release.Title + " (" + release.Id + "), " + release.Status + ".");
                Console.WriteLine($"published {release.Title}: {release.StatusText} (id {release.Id})");
                // The review link is built from the session's web root, the company and the
                // returned project and release IDs.
                Console.WriteLine($"  review: {session.WebUrl}/c/{target.CompanyId}/p/{release.ProjectId}/releases/{release.Id}");
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Error("Headless publish failed.", ex);
                Console.Error.WriteLine("FAILED: " + ex.Message);
                return 1;
            }
        }

        private static async Task<int> SendToInbox(AppSettings settings, string json, string toCompanyId,
                                                   string fromCompanyId, string sendCode)
        {
            string baseUrl = settings.TorteVo.ResolvedBaseUrl;
            Console.WriteLine("TorteVo: " + settings.TorteVo.TargetDescription);
            try
            {
                var (client, session, me) = await Connect(baseUrl);
                Console.WriteLine($"signed in as {me.User}");

                RecipientInfo to;
                if (sendCode != null)
                {
                    // Validate the code before asking who you are in which company,
                    // so an error names the real problem not a missing argument.
                    SendCodeCompany found = await client.LookupSendCode(sendCode);
                    // On this path --to is ignored. The sender must be one of the user's own
                    // companies, narrowed by --from when given.
                    var mine = me.Recipients.Where(r => r.Own
                                                        && (fromCompanyId == null || r.CompanyId == fromCompanyId)).ToList();
                    if (mine.Count != 1)
                    {
                        Console.Error.WriteLine(mine.Count == 0
                            ? "FAILED: you aren't in that company (or any). Your companies:"
                            : "You're in several companies: choose the one it comes from with --from <id>:");
                        foreach (RecipientInfo r in me.Recipients.Where(r => r.Own))
                            Console.Error.WriteLine($"  --from {r.CompanyId}   {r.CompanyName}");
                        return 2;
                    }
                    // The recipient combines the company the code names with the chosen own
                    // company. Own is not set here, so no inbox link is printed afterwards.
                    to = new RecipientInfo
                    {
                        CompanyId = found.CompanyId, CompanyName = found.CompanyName, SendCode = found.Code,
                        FromCompanyId = mine[0].CompanyId, FromCompanyName = mine[0].CompanyName,
                    };
                    Console.WriteLine($"code {found.Code} is {found.CompanyName}'s");
                }
                else
                {
                    // Both filters are optional; with neither, the send only proceeds if the user
                    // has exactly one recipient.
                    var matches = me.Recipients
                        .Where(r => (toCompanyId == null || r.CompanyId == toCompanyId)
                                    && (fromCompanyId == null || r.FromCompanyId == fromCompanyId))
                        .ToList();
                    if (matches.Count != 1)
                    {
                        Console.Error.WriteLine(matches.Count == 0
                            ? "FAILED: no company you can send to matches. Companies available:"
                            : "Several companies match: choose one with --to <id> (and --from <id> if needed):");
                        foreach (RecipientInfo r in me.Recipients)
                            Console.Error.WriteLine($"  --to {r.CompanyId} --from {r.FromCompanyId}   {r.Display}");
                        return 2;
                    }
                    to = matches[0];
                }
                Console.WriteLine($"sending to {to.Display}");
                // The idempotency key is computed from the recipient and the exact JSON being
                // sent.
                SubmissionInfo sent = await client.SendToInbox(to, json,
                    TorteVoClient.IdempotencyKey(to, json));
                Logger.Info("Headless send SUCCEEDED -> submission " + sent.Id + ", " + sent.Status + ".");
                Console.WriteLine($"sent {sent.Title}: {sent.StatusText} (id {sent.Id})");
                // The inbox link is shown only when the recipient is one of the user's own
                // companies.
                if (to.Own)
                    Console.WriteLine($"  inbox: {session.WebUrl}/c/{to.CompanyId}/import/{sent.Id}");
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Error("Headless send failed.", ex);
                Console.Error.WriteLine("FAILED: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Device-code sign-in: an anonymous client gets a code, the user approves it in a browser,
        /// and this loop polls until a token arrives or the code expires.
        /// </summary>
        private static async Task<ConnectorSession> SignIn(string baseUrl)
        {
            var anon = new TorteVoClient(baseUrl, token: null);
            DeviceCode code = await anon.StartSignIn(Environment.MachineName, AppInfo.ConnectorId);
            Console.WriteLine("Sign in: open " + code.VerificationUri + " and enter " + code.UserCode);
            Console.WriteLine("         (or open " + code.VerificationUriComplete + ")");

            DateTime deadline = DateTime.UtcNow.AddSeconds(code.ExpiresIn);
            TokenResult token;
            while (true)
            {
                // The deadline is checked before each wait. For example, with ExpiresIn 600 and
                // Interval 5, it polls about 120 times before throwing.
                if (DateTime.UtcNow > deadline) throw new SignInFailedException("The code expired before it was approved.");
                // The wait never drops below 2 seconds, even if the server asks for a shorter
                // interval.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, code.Interval)));
                // A null token means approval is still pending, so the loop keeps polling.
                token = await anon.PollToken(code.Code);
                if (token != null) break;
            }

            // The web root comes from the verification address, and the expiry is counted from the
            // moment the token arrives.
            var session = new ConnectorSession
            {
                BaseUrl = baseUrl,
                WebUrl = ConnectorSession.WebRoot(code.VerificationUri),
                Token = token.AccessToken,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(token.ExpiresIn),
            };
            // The user label is fetched with the new token before saving, so the next run's
            // Connect finds a complete saved session.
            session.UserLabel = (await new TorteVoClient(baseUrl, session.Token).Me()).User.ToString();
            session.Save();
            return session;
        }

        /// <summary>Reviving a console the SUBSYSTEM removed — not creating one.</summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);
    }
}
