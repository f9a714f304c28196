/*
 * Keeps one window's state for signing in, watching the design programs that are running, probing
 * and reading the open model, gathering release files and sending them to an inbox. A 3-second
 * timer calls Poll, which refreshes the running list, refills SystemBox and probes the chosen
 * system when needed; changing the system probes it and reloads the account. Read_Click stores a
 * ReadResult in _read, and ShowFiles turns it and the chosen folders into a preview release and a
 * problem list. UpdateSend enables sending only with a session, a read, a real recipient and no
 * problems. The flags _probing, _reading and _sending keep a tick, a read and a send from running
 * into each other. Send_Click packs the files, posts the release JSON, uploads the bundle and
 * records the result in the history saved for the signed-in identity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FabConnector.App
{
    /// <summary>
    /// The monitor: where it sends and who is signed in, which program is running and what is open
    /// in it, the read (in a reader process, through <see cref="ReaderHost"/>), the release and its
    /// files, the send to a company's inbox, and what this place has sent.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly AppSettings _settings;
        private readonly string _baseUrl;
        /// <summary>
        /// Started by Window_Loaded; each tick calls Poll, which returns at once while a probe or
        /// read is under way, so ticks never stack up work.
        /// </summary>
        private readonly DispatcherTimer _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Bound to SentList; new sends are inserted at index 0 and the whole collection is written
        /// to SendHistory after each change.
        /// </summary>
        private readonly ObservableCollection<SentModel> _sent = new ObservableCollection<SentModel>();

        /// <summary>
        /// Null means signed out; Client, ShowSession and UpdateSend all read it.
        /// </summary>
        private ConnectorSession _session;
        /// <summary>
        /// Set by GuestStart_Click; GuestVerify_Click sends its challenge id with the code.
        /// </summary>
        private GuestChallenge _challenge;
        /// <summary>
        /// System key to running version; a missing key or a null value both count as not running.
        /// </summary>
        private Dictionary<string, string> _running = new Dictionary<string, string>();
        /// <summary>
        /// The system chosen in SystemBox; null when nothing is running or nothing is selected.
        /// </summary>
        private string _system;
        /// <summary>
        /// The last probe result; Poll probes again when it is missing, belongs to another system
        /// or is still waiting for a model.
        /// </summary>
        private ProbeResult _probe;
        /// <summary>
        /// True for the length of Probe, so a tick and a click can't start two probes at once.
        /// </summary>
        private bool _probing;
        /// <summary>
        /// Null before any read, during a read and after a failed one; ShowFiles, UpdateSend and
        /// Send_Click all test it.
        /// </summary>
        private ReadResult _read;
        /// <summary>
        /// Non-null only while a read runs, so it doubles as the reading flag for Poll, ShowProbe
        /// and UpdateSend.
        /// </summary>
        private CancellationTokenSource _reading;
        private bool _sending;
        /// <summary>
        /// Kind key ("pdf", "nc", "dxf", "step") to the folder chosen for it, by the picker or from
        /// the probe's defaults.
        /// </summary>
        private readonly Dictionary<string, string> _folders = new Dictionary<string, string>();
        /// <summary>
        /// Kept so UpdateLink_Click can open the offered link later.
        /// </summary>
        private UpdateOffer _offer;

        public MainWindow(AppSettings settings)
        {
            _settings = settings;
            _baseUrl = settings.TorteVo.ResolvedBaseUrl;
            InitializeComponent();
            PurposeBox.ItemsSource = ReleaseContract.Purposes;
            // Options falls back to this same purpose when nothing is selected.
            PurposeBox.SelectedItem = "for_fabrication";
            SentList.ItemsSource = _sent;
            // The tick runs Poll through an async lambda; Poll catches its own errors, so a
            // failure only logs a warning.
            _poll.Tick += async (_, __) => await Poll();
        }

        /// <summary>
        /// A new client on every use, so it always carries the current session's token; with no
        /// session the token is null.
        /// </summary>
        private TorteVoClient Client => new TorteVoClient(_baseUrl, _session?.Token);

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TargetText.Text = "Sends to: " + _settings.TorteVo.TargetDescription;
            // With no base URL no saved session is looked up, and ShowSession reports sending as
            // disabled.
            _session = string.IsNullOrWhiteSpace(_baseUrl) ? null : ConnectorSession.Load(_baseUrl);
            ShowSession();
            // A restored session gets its identity, history and recipients before the first poll.
            if (_session != null) await SignedIn();
            _poll.Start();
            // Awaited here so the running programs show at once instead of after the first
            // three-second tick.
            await Poll();
            // Runs only when the setting allows; ShowOffer does nothing with a null offer.
            if (_settings.Connector.CheckForUpdates) ShowOffer(await Updates.Check(_settings.Connector));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _poll.Stop();
            // Cancels the token passed to a running ReadAsync.
            _reading?.Cancel();
        }

        /// <summary>TorteVo's errors are shown as their messages say; a sign-in that ended asks for a new one.</summary>
        private void ShowError(string doing, Exception ex)
        {
            Logger.Error(doing + " failed.", ex);
            // A SignedOutException drops the stored session; ShowSession then clears the history
            // and recipients and re-enables the sign-in buttons.
            if (ex is SignedOutException)
            {
                ConnectorSession.Forget(_baseUrl);
                _session = null;
                ShowSession();
                StatusText.Text = ex.Message + " Sign in again to go on.";
                return;
            }
            // Any other error keeps the session; the status reads, for example, "Sending failed: "
            // and the message.
            StatusText.Text = doing + " failed: " + ex.Message;
        }

        // ───── Signing in ─────

        private void ShowSession()
        {
            // Three states: no address configured, signed out, or signed in with the session's
            // description.
            SessionText.Text = string.IsNullOrWhiteSpace(_baseUrl) ? "Sending is disabled: no TorteVo address is configured."
                : _session == null ? "Not signed in." : "Signed in as " + _session.Describe;
            // Both sign-in paths need a configured address and no current session.
            SignInButton.IsEnabled = GuestButton.IsEnabled = _session == null && !string.IsNullOrWhiteSpace(_baseUrl);
            SignOutButton.IsEnabled = _session != null;
            // Signing out clears the last person's sends and recipients so the next sign-in
            // doesn't see them.
            if (_session == null)
            {
                _sent.Clear();
                RecipientBox.ItemsSource = null;
            }
            // Last, so the Send button follows the new session.
            UpdateSend();
        }

        /// <summary>What follows any sign-in: who this is, their history, and where they can send.</summary>
        private async Task SignedIn()
        {
            try
            {
                // Passes the chosen system, which is still null until a running program has been
                // picked.
                var me = await Client.Me(_system);
                // Sessions saved by the headless mode carry no identity yet.
                if (string.IsNullOrEmpty(_session.Identity))
                {
                    // A guest is identified by email, an account user by id; this identity keys
                    // the send history.
                    _session.Identity = me.Guest?.Email ?? me.User.Id;
                    _session.Save();
                }
                _sent.Clear();
                // Cleared first so calling SignedIn again, as a system change does, doesn't double
                // the list.
                foreach (var model in SendHistory.Load(_baseUrl, _session.Identity)) _sent.Add(model);
                ShowRecipients(me);
            }
            catch (Exception ex) { ShowError("Reading your TorteVo account", ex); }
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole flow so a second click can't start another sign-in;
            // ShowSession re-enables it after a failure.
            SignInButton.IsEnabled = false;
            try
            {
                // No token exists yet, so this client has none.
                var anon = new TorteVoClient(_baseUrl);
                // The service returns a user code, a verification address, an expiry and a poll
                // interval; the user approves in a browser.
                var code = await anon.StartSignIn(Environment.MachineName, AppInfo.ConnectorId);
                SignInText.Text = $"Approve the sign-in in your browser. If it didn't open, go to {code.VerificationUri} and enter {code.UserCode}.";
                SignInText.Visibility = Visibility.Visible;
                // The complete address is opened for convenience; SignInText already shows the
                // plain address and code in case it doesn't open.
                Open(code.VerificationUriComplete);

                // Counted from now, so an ExpiresIn of 600 allows ten minutes of polling.
                var deadline = DateTime.UtcNow.AddSeconds(code.ExpiresIn);
                TokenResult token;
                // PollToken returns null until the code is approved; the deadline is checked after
                // each null answer.
                while ((token = await anon.PollToken(code.Code)) == null)
                {
                    if (DateTime.UtcNow > deadline) throw new SignInFailedException("The code expired before it was approved. Sign in again.");
                    // Waits the service's interval but at least 2 seconds, so an interval of 0 or
                    // 1 still waits 2.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, code.Interval)));
                }
                // Uses the new token directly because _session isn't set yet and Client would send
                // none.
                var me = await new TorteVoClient(_baseUrl, token.AccessToken).Me();
                // An account session: identity is the user id, and WebUrl is taken from the
                // verification address.
                _session = new ConnectorSession
                {
                    BaseUrl = _baseUrl,
                    WebUrl = ConnectorSession.WebRoot(code.VerificationUri),
                    Token = token.AccessToken,
                    ExpiresAtUtc = DateTime.UtcNow.AddSeconds(token.ExpiresIn),
                    UserLabel = me.User.ToString(),
                    Kind = "account",
                    Identity = me.User.Id,
                };
                // Saved before SignedIn, so the next start finds it through ConnectorSession.Load.
                _session.Save();
                SignInText.Visibility = Visibility.Collapsed;
                ShowSession();
                await SignedIn();
            }
            catch (Exception ex)
            {
                // On any failure the browser hint is hidden and the buttons are restored by
                // ShowSession.
                SignInText.Visibility = Visibility.Collapsed;
                ShowError("Signing in", ex);
                ShowSession();
            }
        }

        /// <summary>
        /// The guest form is shown or hidden by each click.
        /// </summary>
        private void Guest_Click(object sender, RoutedEventArgs e) =>
            GuestPanel.Visibility = GuestPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        private async void GuestStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Inputs are trimmed; the returned challenge is kept for the verify step.
                _challenge = await new TorteVoClient(_baseUrl).GuestStart(GuestName.Text.Trim(), GuestEmail.Text.Trim(), GuestCompany.Text.Trim(), Environment.MachineName);
                // The code box and verify button become usable only after a challenge has been
                // issued.
                GuestCode.IsEnabled = GuestVerifyButton.IsEnabled = true;
                StatusText.Text = $"A code was sent to {GuestEmail.Text.Trim()}. Enter it to sign in.";
            }
            catch (Exception ex) { ShowError("Asking for a code", ex); }
        }

        private async void GuestVerify_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var guest = await new TorteVoClient(_baseUrl).GuestVerify(_challenge.ChallengeId, GuestCode.Text.Trim(), AppInfo.ConnectorId);
                // A guest session has no WebUrl; its label is the guest's name and its identity
                // the email, matching SignedIn.
                _session = new ConnectorSession
                {
                    BaseUrl = _baseUrl,
                    Token = guest.AccessToken,
                    ExpiresAtUtc = DateTime.UtcNow.AddSeconds(guest.ExpiresIn),
                    Kind = "guest",
                    Identity = guest.Guest.Email,
                    GuestName = guest.Guest.Name,
                    GuestEmail = guest.Guest.Email,
                    GuestCompany = guest.Guest.CompanyName,
                    UserLabel = guest.Guest.Name,
                };
                _session.Save();
                // The form is closed and the code box emptied and disabled, ready for the next
                // guest sign-in.
                GuestPanel.Visibility = Visibility.Collapsed;
                GuestCode.Text = "";
                GuestCode.IsEnabled = GuestVerifyButton.IsEnabled = false;
                ShowSession();
                await SignedIn();
            }
            catch (Exception ex) { ShowError("Signing in without an account", ex); }
        }

        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            // Signing out at the service is best effort: a failure is only logged and the local
            // session is dropped regardless.
            try { await Client.SignOut(); }
            catch (Exception ex) { Logger.Warn("Sign-out at TorteVo failed; forgotten here anyway: " + ex.Message); }
            ConnectorSession.Forget(_baseUrl);
            _session = null;
            ShowSession();
        }

        // ───── The program running, and what is open in it ─────

        private async Task Poll()
        {
            // A tick does nothing while a probe or read is under way; the next tick tries again.
            if (_probing || _reading != null) return;
            try
            {
                // Runs on the thread pool so the UI thread isn't blocked while the programs are
                // looked for.
                _running = await Task.Run(() => ReaderHost.Running());
                // Each known system gets its label and either "running" with its version or "not
                // running", joined by five spaces.
                RunningText.Text = string.Join("     ", Systems.All.Select(s =>
                    Systems.Label(s) + ": " + (_running.TryGetValue(s, out var v) && v != null ? "running " + v : "not running")));
                // The running systems, kept in the order of Systems.All.
                var live = Systems.All.Where(s => _running.TryGetValue(s, out var v) && v != null).ToList();
                // Refilled only when the list changed, because replacing ItemsSource can reset the
                // selection.
                if (!live.SequenceEqual(SystemBox.Items.Cast<string>()))
                {
                    // Captured first because replacing ItemsSource can clear the selection and,
                    // through SelectionChanged, _system.
                    var keep = _system;
                    SystemBox.ItemsSource = live;
                    // Keeps the current system if it still runs, else the first one; setting
                    // SelectedItem fires SystemBox_SelectionChanged, which sets _system and
                    // probes.
                    SystemBox.SelectedItem = live.Contains(keep) ? keep : live.FirstOrDefault();
                }
                // A program that is up but has nothing open is asked again until it has.
                if (_system != null && (_probe == null || _probe.System != _system || _probe.Waiting)) await Probe();
                // Nothing is running: the old probe is dropped and reading is turned off.
                if (_system == null)
                {
                    _probe = null;
                    ProbeText.Text = "Start SDS2, Tekla Structures or SolidWorks with your model open.";
                    ReadButton.IsEnabled = false;
                    MappingButton.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex) { Logger.Warn("Poll failed: " + ex.Message); }
        }

        private async void SystemBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var chosen = SystemBox.SelectedItem as string;
            // Ignores a re-selection of the same system, as Poll's refill can cause.
            if (chosen == _system) return;
            _system = chosen;
            // Cleared so the old system's model name isn't sent as ExpectedModel to the new one.
            _probe = null;
            if (_system != null) await Probe();
            // Reloads the account because Me is asked with the chosen system.
            if (_session != null) await SignedIn();
        }

        private async void Probe_Click(object sender, RoutedEventArgs e)
        {
            if (_system != null) await Probe();
        }

        private async Task Probe()
        {
            // A click during a tick's probe, or the reverse, returns without a second probe.
            if (_probing) return;
            _probing = true;
            try
            {
                ProbeText.Text = $"Looking at {Systems.Label(_system)}…";
                // ExpectedModel is the previous probe's model name, null after a system change;
                // the probe takes no cancellation.
                _probe = await ReaderHost.ProbeAsync(_system, new ReadRequest
                {
                    System = _system,
                    ExpectedModel = _probe?.ModelName,
                    Sds2DataDirectory = _settings.Sds2.DataDirectory,
                    Sds2BinDirectory = _settings.Sds2.BinDirectory,
                }, CancellationToken.None);
                // A failed probe is still shown, with its error instead of the model.
                ShowProbe();
            }
            catch (Exception ex) { ShowError("Checking " + Systems.Label(_system), ex); }
            finally { _probing = false; }
        }

        private void ShowProbe()
        {
            var p = _probe;
            // The mapping button appears only for a successful probe of the "solidworks" system.
            MappingButton.Visibility = p.Ok && p.System == "solidworks" ? Visibility.Visible : Visibility.Collapsed;
            if (!p.Ok)
            {
                // The program name if known, then the error, then any detail on its own line.
                ProbeText.Text = (p.Program != null ? p.Program + ": " : "") + p.Error + (string.IsNullOrWhiteSpace(p.ErrorDetail) ? "" : "\n" + p.ErrorDetail);
                ReadButton.IsEnabled = false;
                return;
            }
            // The first line names the program and model, with the repository in parentheses when
            // there is one.
            var lines = new List<string> { $"{p.Program}: {p.ModelName}" + (p.Repository != null ? $" ({p.Repository})" : "") };
            // Open jobs are listed only when more than one is open.
            if (p.OpenJobs.Count > 1) lines.Add("Open jobs: " + string.Join(", ", p.OpenJobs));
            if (p.Sequences.Count > 0) lines.Add("Sequences: " + string.Join(", ", p.Sequences));
            // Each phase shows its number, then its name when it has one.
            if (p.Phases.Count > 0) lines.Add("Phases: " + string.Join(", ", p.Phases.Select(ph => ph.Number + (ph.Name.Length > 0 ? " " + ph.Name : ""))));
            if (p.CanReadSelection) lines.Add($"Selected: {p.SelectedCount}");
            ProbeText.Text = string.Join("\n", lines);

            // The scope the probe offers.
            ScopeSequences.IsEnabled = p.Sequences.Count > 0;
            ScopePhases.IsEnabled = p.Phases.Count > 0;
            ScopeSelection.IsEnabled = p.CanReadSelection;
            // If the checked scope isn't offered by this probe, the whole model is read instead.
            if (!(ScopeSequences.IsChecked == true && ScopeSequences.IsEnabled || ScopePhases.IsChecked == true && ScopePhases.IsEnabled
                  || ScopeSelection.IsChecked == true && ScopeSelection.IsEnabled))
                ScopeWhole.IsChecked = true;
            // Rebuilds the sequence or phase list from the new probe.
            Scope_Checked(null, null);
            // Probe defaults fill only kinds not chosen yet, so a folder picked by hand survives
            // later probes.
            if (!_folders.ContainsKey("pdf") && p.DefaultPdfFolder != null) _folders["pdf"] = p.DefaultPdfFolder;
            if (!_folders.ContainsKey("nc") && p.DefaultNcFolder != null) _folders["nc"] = p.DefaultNcFolder;
            ShowFiles();
            // Reading is offered only when no read or send is running.
            ReadButton.IsEnabled = _reading == null && !_sending;
        }

        /// <summary>Which SolidWorks property fills each field; the next read takes it.</summary>
        private void Mapping_Click(object sender, RoutedEventArgs e) => new PropertyMapWindow(_probe) { Owner = this }.ShowDialog();

        private void Scope_Checked(object sender, RoutedEventArgs e)
        {
            // Can run before ScopeItems exists or before any probe; it then does nothing.
            if (ScopeItems == null || _probe == null) return;
            ScopeItems.Items.Clear();
            // Each item's Tag holds what Read_Click sends: a sequence name as a string or a phase
            // number as an int.
            if (ScopeSequences.IsChecked == true)
                foreach (var s in _probe.Sequences) ScopeItems.Items.Add(new ListBoxItem { Content = s, Tag = s });
            if (ScopePhases.IsChecked == true)
                foreach (var ph in _probe.Phases) ScopeItems.Items.Add(new ListBoxItem { Content = $"{ph.Number}  {ph.Name}", Tag = ph.Number });
            // Hidden when empty, as it is for the whole model or the selection.
            ScopeItems.Visibility = ScopeItems.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ───── The read ─────

        private async void Read_Click(object sender, RoutedEventArgs e)
        {
            // Only a successful probe can be read.
            if (_probe == null || !_probe.Ok) return;
            var chosen = ScopeItems.SelectedItems.Cast<ListBoxItem>().Select(i => i.Tag).ToList();
            // The first checked option wins, in the order sequences, phases, selection, else
            // "full_model".
            var scope = ScopeSequences.IsChecked == true ? "sequences" : ScopePhases.IsChecked == true ? "phases"
                      : ScopeSelection.IsChecked == true ? "selection" : "full_model";
            // A sequence or phase read needs at least one item chosen, e.g. "Choose the phases to
            // read."
            if ((scope == "sequences" || scope == "phases") && chosen.Count == 0)
            {
                StatusText.Text = $"Choose the {scope} to read.";
                return;
            }
            // Sequences and Phases are filled only for their scope; the casts rely on the Tag
            // types set in Scope_Checked.
            var request = new ReadRequest
            {
                System = _system,
                Scope = scope,
                Sequences = scope == "sequences" ? chosen.Cast<string>().ToList() : null,
                Phases = scope == "phases" ? chosen.Cast<int>().ToList() : null,
                ExpectedModel = _probe.ModelName,
                OutputDirectory = ReleaseFiles.JobFolder(_settings.Export.ResolvedOutputDirectory, _probe.ModelName ?? ""),
                MaxMembersForTest = _settings.Connector.MaxMembersForTest,
                Sds2DataDirectory = _settings.Sds2.DataDirectory,
                Sds2BinDirectory = _settings.Sds2.BinDirectory,
                ExportIfc = true,
            };

            // Setting _reading pauses Poll and keeps Read and Send off until the finally block
            // clears it.
            _reading = new CancellationTokenSource();
            ReadButton.IsEnabled = SendButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
            ReadText.Text = "";
            ReadProgress.Value = 0;
            // Cleared before the read, so ShowFiles and UpdateSend show no release while it runs.
            _read = null;
            ShowFiles();
            try
            {
                // Reader messages are queued onto the dispatcher, so OnReaderMessage runs on the
                // UI thread whatever thread the callback comes from.
                _read = await ReaderHost.ReadAsync(request, m => Dispatcher.BeginInvoke(new Action(() => OnReaderMessage(m))), _reading.Token);
                ShowRead();
            }
            catch (OperationCanceledException) { StatusText.Text = "The read was cancelled."; }
            catch (Exception ex) { ShowError("The read", ex); }
            finally
            {
                // Cleared in every outcome, so Poll and the buttons come back after a cancel or
                // failure too.
                _reading = null;
                CancelButton.IsEnabled = false;
                // Reading stays possible if the last probe succeeded.
                ReadButton.IsEnabled = _probe?.Ok == true;
                UpdateSend();
            }
        }

        private void OnReaderMessage(ReaderMessage m)
        {
            // Stage messages move only the bar and stage line; any other message with text is
            // appended to the log.
            if (m.Type == "stage")
            {
                // A total of 0 or less gives an indeterminate bar; Maximum stays at least 1.
                ReadProgress.IsIndeterminate = m.Total <= 0;
                ReadProgress.Maximum = Math.Max(1, m.Total);
                ReadProgress.Value = m.Done;
                // With a total, e.g. a stage, then "40 of 120"; without one, just the stage name.
                StageText.Text = m.Total > 0 ? $"{m.Stage} {m.Done} of {m.Total}" : m.Stage;
            }
            else if (!string.IsNullOrEmpty(m.Message))
                ReadText.AppendText(m.Message + "\n");
        }

        /// <summary>
        /// Cancels only the read; Read_Click reports the cancellation when ReadAsync throws.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => _reading?.Cancel();

        private void ShowRead()
        {
            ReadProgress.IsIndeterminate = false;
            StageText.Text = "";
            // A read without success or release is dropped, so nothing can be sent from it.
            if (!_read.Ok || _read.Release == null)
            {
                ReadText.AppendText("Not read: " + _read.Error + "\n");
                _read = null;
                return;
            }
            var f = _read.Release.Fidelity;
            // The summary with the read time in whole seconds.
            ReadText.AppendText($"\n{f.Summary} ({_read.Seconds:F0} s)\n");
            foreach (var w in f.Warnings) ReadText.AppendText("Warning: " + w + "\n");
            foreach (var n in _read.Notes) ReadText.AppendText("Note: " + n + "\n");
            if (!string.IsNullOrEmpty(_read.IfcNote)) ReadText.AppendText(_read.IfcNote + "\n");
            // Builds the preview, the problems and the rows from the new release.
            ShowFiles();
        }

        // ───── The release and its files ─────

        private static readonly Dictionary<string, (Guid Client, string Title, string Types, string[] Extensions)> FolderKinds =
            new Dictionary<string, (Guid, string, string, string[])>
            {
                // Each kind gives the picker's client GUID, its title, a file type label and the
                // lowercase extensions FoundFiles accepts.
                ["pdf"] = (FolderPicker.PdfFolderClient, "The folder of the drawing PDFs", "PDF drawings", new[] { ".pdf" }),
                ["nc"] = (FolderPicker.NcFolderClient, "The folder of the NC files", "NC files", new[] { ".nc1", ".nc" }),
                ["dxf"] = (FolderPicker.DxfFolderClient, "The folder of the DXF files", "DXF files", new[] { ".dxf" }),
                ["step"] = (FolderPicker.StepFolderClient, "The folder of the STEP files", "STEP files", new[] { ".step", ".stp" }),
            };

        private void ChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag names the kind and must be a key of FolderKinds, or the lookup
            // throws.
            var kind = (string)((Button)sender).Tag;
            var k = FolderKinds[kind];
            // current stays null for a kind that has no folder yet.
            _folders.TryGetValue(kind, out var current);
            // The window handle is passed so the picker is owned by this window.
            var chosen = FolderPicker.Pick(new WindowInteropHelper(this).Handle, k.Title, current, k.Client, k.Types, k.Extensions);
            // A null result leaves the folder as it was.
            if (chosen == null) return;
            _folders[kind] = chosen;
            ShowFiles();
        }

        /// <summary>The files going with the release: drawing PDFs at the root as "drawing_pdf", the
        /// others in a folder of their kind.</summary>
        private List<FoundFile> FoundFiles()
        {
            var found = new List<FoundFile>();
            // Keyed on full path, ignoring case, so a PDF both in the folder and known to the read
            // is listed once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string path, string kind, string folder)
            {
                if (seen.Add(Path.GetFullPath(path)))
                    found.Add(new FoundFile { Path = path, Kind = kind, Folder = folder, Bytes = new FileInfo(path).Length });
            }
            foreach (var kind in FolderKinds.Keys)
            {
                if (!_folders.TryGetValue(kind, out var folder) || !Directory.Exists(folder)) continue;
                // Only files directly in the folder, with the extension compared lowercased, so
                // "A1.NC1" matches ".nc1".
                foreach (var path in Directory.GetFiles(folder).Where(p => FolderKinds[kind].Extensions.Contains(Path.GetExtension(p).ToLowerInvariant())))
                    Add(path, kind == "pdf" ? "drawing_pdf" : kind, kind == "pdf" ? null : kind);
            }
            // PDFs the read knows of are added after the folder files; ones no longer on disk are
            // skipped.
            foreach (var pdf in _read?.KnownPdfs.Values ?? Enumerable.Empty<string>())
                if (File.Exists(pdf)) Add(pdf, "drawing_pdf", null);
            return found;
        }

        /// <summary>
        /// The label is trimmed, but transmittal number and notes are kept as typed.
        /// </summary>
        private ReleaseContract.Options Options(List<ReleaseContract.FileEntry> files, Func<string, string> pdfForSheet) => new ReleaseContract.Options
        {
            Purpose = PurposeBox.SelectedItem as string ?? "for_fabrication",
            Label = LabelBox.Text.Trim(),
            TransmittalNo = TransmittalBox.Text,
            Notes = NotesBox.Text,
            Files = files,
            PdfForSheet = pdfForSheet,
        };

        /// <summary>
        /// Any change to the release inputs rebuilds the preview.
        /// </summary>
        private void ReleaseInput_Changed(object sender, SelectionChangedEventArgs e) => ShowFiles();

        /// <summary>The files found, and what stops the release from being sent, before sending.</summary>
        private void ShowFiles()
        {
            // "(none)" shows for a kind without a folder.
            PdfFolderText.Text = _folders.TryGetValue("pdf", out var pdf) ? pdf : "(none)";
            NcFolderText.Text = _folders.TryGetValue("nc", out var nc) ? nc : "(none)";
            DxfFolderText.Text = _folders.TryGetValue("dxf", out var dxf) ? dxf : "(none)";
            StepFolderText.Text = _folders.TryGetValue("step", out var step) ? step : "(none)";
            var found = FoundFiles();
            // e.g. 12 PDFs and 3 NC files give "Files: 12 drawing pdf, 3 nc".
            var counts = string.Join(", ", found.GroupBy(f => f.Kind).Select(g => $"{g.Count()} {g.Key.Replace('_', ' ')}"));
            FilesText.Text = counts.Length > 0 ? "Files: " + counts : "No files chosen yet.";
            // With no release, only the files are listed, over an empty release, and no problems
            // are shown.
            if (_read?.Release == null)
            {
                ProblemsText.Text = "";
                ShowRows(new ReleaseContract.Release(), found);
                return;
            }
            var local = found.Select(f => new LocalFile { Path = f.Path, Name = f.Name, Kind = f.Kind, Folder = f.Folder }).ToList();
            // The same Finish and Problems that Send_Click runs, over the files on disk, so
            // problems show before anything is packed.
            var preview = ReleaseContract.Finish(_read.Release, Options(ReleaseFiles.Entries(local), ReleaseFiles.PdfForSheet(local, true)));
            var problems = ReleaseContract.Problems(preview);
            // Drawings whose entry carries a file, e.g. "; 8 of 10 drawings have their PDF."
            var withPdf = preview.Drawings.Count(d => d.File != null);
            FilesText.Text += $"; {withPdf} of {preview.Drawings.Count} drawings have their PDF.";
            // Non-empty text here keeps Send disabled through UpdateSend.
            ProblemsText.Text = problems.Count == 0 ? "" : "TorteVo would refuse this release:\n  " + string.Join("\n  ", problems);
            ShowRows(preview, found);
            // Runs after ProblemsText is set, since UpdateSend reads it.
            UpdateSend();
        }

        /// <summary>The read in rows: each copy of a member, the parts and bolts of each member, the
        /// drawings, and the files found. A drawing has its PDF when the release would carry one.</summary>
        private void ShowRows(ReleaseContract.Release release, List<FoundFile> found)
        {
            // Sheets whose drawing carries a PDF, compared without case.
            var withPdf = new HashSet<string>(release.Drawings.Where(d => d.File != null).Select(d => d.Sheet), StringComparer.OrdinalIgnoreCase);
            // NC file names without extension, matched against piece and part marks: "B12.nc1"
            // marks member B12.
            var ncMarks = new HashSet<string>(found.Where(f => f.Kind == "nc").Select(f => Path.GetFileNameWithoutExtension(f.Path)), StringComparer.OrdinalIgnoreCase);
            // One row per occurrence with quantity 1; weight and length are the member's unit
            // values.
            MemberGrid.ItemsSource = release.Members.SelectMany(m => m.Occurrences.Select(o => new MemberRow
            {
                Number = o.MemberNumber, Piecemark = m.PieceMark, MemberType = m.MemberType ?? "", Shape = m.Profile ?? "",
                Grade = m.Grade ?? "", Finish = m.Finish ?? "", Quantity = 1, MaterialCount = m.Parts.Count,
                TotalWeight = m.UnitWeight, Length = m.Length, Sequence = o.Sequence ?? "",
                HasDrawing = m.DrawingSheets.Any(withPdf.Contains),
                HasNcFile = ncMarks.Contains(m.PieceMark) || m.Parts.Any(p => ncMarks.Contains(p.PartMark)),
                IsHeld = o.Held, IsExisting = m.IsExisting, HasMixedFinish = m.MixedFinish,
                Approval = m.Approval ?? "", Revision = m.Revision ?? "", Guid = o.Guid,
            })).ToList();
            // Parts are listed once per member, not per occurrence, under the first occurrence's
            // number, or null if there is none.
            MaterialGrid.ItemsSource = release.Members.SelectMany(m => m.Parts.Select(p => new MaterialRow
            {
                MemberNumber = m.Occurrences.FirstOrDefault()?.MemberNumber, Piecemark = p.PartMark, Description = p.Description ?? "",
                MaterialClass = p.MaterialClass ?? "", Grade = p.Grade ?? "", Finish = p.Finish ?? "", Quantity = p.QuantityPerMember,
                IsMain = p.IsMain, OrderLength = p.OrderLength, PartLength = p.PartLength, Width = p.Width, Thickness = p.Thickness,
                Weight = p.UnitWeight,
            })).ToList();
            // Bolts are listed once per member, like parts; missing nuts or washers give a count
            // of 0.
            BoltGrid.ItemsSource = release.Members.SelectMany(m => m.Fasteners.Select(b => new BoltRow
            {
                MemberNumber = m.Occurrences.FirstOrDefault()?.MemberNumber, Piecemark = m.PieceMark, Quantity = b.QuantityPerMember,
                Diameter = b.Diameter, Length = b.Length, GripLength = b.Grip, BoltType = b.Standard ?? "", BoltFinish = b.Finish ?? "",
                NutType = b.Nuts?.Type ?? "", WasherType = b.Washers?.Type ?? "", IsFieldBolt = b.Field, IsTensionControl = b.TensionControl,
                NutCount = b.Nuts?.PerBolt ?? 0, WasherCount = b.Washers?.PerBolt ?? 0,
            })).ToList();
            DrawingGrid.ItemsSource = release.Drawings.Select(d => new DrawingRow
            {
                HasPdf = d.File != null, DrawingTable = d.Table ?? "", Sheet = d.Sheet, SheetRevision = d.Revision ?? "",
                Description = d.Title ?? "", ApprovalStatus = d.ApprovalStatus ?? "", Marks = string.Join(", ", d.Marks),
            }).ToList();
            // Each file's name, extension, folder, size and date are read from disk again.
            FileGrid.ItemsSource = found.Select(f =>
            {
                var info = new FileInfo(f.Path);
                return new FileRow
                {
                    FileName = info.Name, FileType = f.Kind, Extension = info.Extension, Folder = info.DirectoryName ?? "",
                    SizeBytes = info.Length, LastModified = info.LastWriteTime,
                };
            }).ToList();
        }

        // ───── Sending ─────

        private void ShowRecipients(ConnectorMe me)
        {
            // A copy, so saved codes and the enter-code entry can be added without changing
            // me.Recipients.
            var recipients = me.Recipients.ToList();
            // With no own company, as for a guest, saved codes are sent from an empty company id
            // and the guest's company name.
            var own = me.Recipients.FirstOrDefault(r => r.Own);
            // The company codes entered before, sent from the person's own company.
            foreach (var code in SavedSendCodes.Load(_baseUrl).Where(c => recipients.All(r => r.CompanyId != c.CompanyId)))
                recipients.Add(new RecipientInfo
                {
                    CompanyId = code.CompanyId, CompanyName = code.CompanyName, SendCode = code.Code,
                    FromCompanyId = own?.CompanyId ?? "", FromCompanyName = own?.CompanyName ?? _session?.GuestCompany ?? "",
                });
            // The entry for typing a new code comes last.
            recipients.Add(RecipientInfo.EnterCode());
            // The selection is kept by company id; otherwise the first entry, which is the
            // enter-code entry when there are no recipients.
            var keep = (RecipientBox.SelectedItem as RecipientInfo)?.CompanyId;
            RecipientBox.ItemsSource = recipients;
            RecipientBox.SelectedItem = recipients.FirstOrDefault(r => !r.IsEnterCode && r.CompanyId == keep) ?? recipients.First();
        }

        private void RecipientBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var to = RecipientBox.SelectedItem as RecipientInfo;
            RecipientText.Text = to?.Describe() ?? "";
            // The code panel shows only for the enter-code entry.
            CodePanel.Visibility = to?.IsEnterCode == true ? Visibility.Visible : Visibility.Collapsed;
            UpdateSend();
        }

        private async void LookUpCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A found code is remembered for this base URL, then the list is rebuilt from a
                // fresh Me so it appears.
                var found = await Client.LookupSendCode(CodeBox.Text.Trim());
                SavedSendCodes.Remember(_baseUrl, new SavedSendCode { Code = found.Code, CompanyId = found.CompanyId, CompanyName = found.CompanyName });
                CodeBox.Text = "";
                ShowRecipients(await Client.Me(_system));
                // Selects the new company; the cast relies on ShowRecipients having set a List of
                // RecipientInfo.
                RecipientBox.SelectedItem = ((List<RecipientInfo>)RecipientBox.ItemsSource).FirstOrDefault(r => r.CompanyId == found.CompanyId);
            }
            catch (Exception ex) { ShowError("Looking up the code", ex); }
        }

        /// <summary>
        /// Needs a session, a released read, no read or send running, a real recipient and an empty
        /// problem list.
        /// </summary>
        private void UpdateSend() =>
            SendButton.IsEnabled = _session != null && _read?.Release != null && _reading == null && !_sending
                                   && RecipientBox.SelectedItem is RecipientInfo to && !to.IsEnterCode && ProblemsText.Text.Length == 0;

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            // Checks again at click time, as the selection or read may have changed.
            if (!(RecipientBox.SelectedItem is RecipientInfo to) || _read?.Release == null) return;
            // A read now would drop the read being sent; a sign-out, the session its history is saved to.
            _sending = true;
            // Sign-out is also off until the send ends, as the existing comment explains.
            SendButton.IsEnabled = ReadButton.IsEnabled = SignOutButton.IsEnabled = false;
            // The job name also names the job folder and goes into the history.
            var job = _read.Release.Source.JobName;
            try
            {
                var jobFolder = ReleaseFiles.JobFolder(_settings.Export.ResolvedOutputDirectory, job);
                Directory.CreateDirectory(jobFolder);
                var bundle = Path.Combine(jobFolder, "bundle.zip");
                var found = FoundFiles();
                var skipped = new List<string>();
                SendText.Text = "Packing the files…";
                // Collect runs on the thread pool, writing bundle.zip and returning the files it
                // packed; progress is queued onto the dispatcher.
                var files = await Task.Run(() => ReleaseFiles.Collect(found, _read.IfcPath, job,
                    (done, total) => Dispatcher.BeginInvoke(new Action(() => { SendProgress.Maximum = total; SendProgress.Value = done; })),
                    CancellationToken.None, skipped, bundle));

                // Finished again from the packed files rather than the ones found, so the check
                // covers what actually goes.
                var release = ReleaseContract.Finish(_read.Release, Options(ReleaseFiles.Entries(files), ReleaseFiles.PdfForSheet(files, true)));
                var problems = ReleaseContract.Problems(release);
                // Any problem stops the send before the release is written or posted.
                if (problems.Count > 0)
                {
                    ProblemsText.Text = "TorteVo would refuse this release:\n  " + string.Join("\n  ", problems);
                    SendText.Text = "Nothing was sent.";
                    return;
                }
                var json = ReleaseContract.ToJson(release);
                // A copy of the exact JSON sent is kept in the job folder.
                File.WriteAllText(Path.Combine(jobFolder, "release.json"), json);

                SendText.Text = "Sending the release…";
                var client = Client;
                // The idempotency key is derived from the recipient and the JSON.
                var sent = await client.SendToInbox(to, json, TorteVoClient.IdempotencyKey(to, json));
                // The bundle goes only when files were packed: start with its size, put the file,
                // complete, then wait for storage.
                if (files.Count > 0)
                {
                    var size = new FileInfo(bundle).Length;
                    var link = await client.StartBundle(sent.Id, size);
                    SendProgress.Maximum = size;
                    await client.PutFile(link, bundle, bytes => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SendProgress.Value = bytes;
                        // Bytes over 1048576, e.g. 3145728 bytes show as 3.0 MB.
                        SendText.Text = $"Sending the files: {bytes / 1048576.0:F1} of {size / 1048576.0:F1} MB";
                    })), CancellationToken.None);
                    var stored = await client.CompleteBundle(sent.Id);
                    // Asks for progress once a second until the service reports it done.
                    while (!stored.Done)
                    {
                        SendText.Text = $"TorteVo is storing the files: {stored.Stored} of {stored.Total}";
                        await Task.Delay(TimeSpan.FromSeconds(1));
                        stored = await client.BundleProgress(sent.Id, stored.JobId);
                    }
                    // Storage errors join the skipped files, so they show under the final status.
                    if (stored.Error != null) skipped.Add(stored.Error);
                    skipped.AddRange(stored.Problems);
                }

                // Pieces count every occurrence, e.g. members with 3 and 2 occurrences give 5.
                var model = new SentModel
                {
                    SubmissionId = sent.Id, ViaCode = to.SendCode, Own = to.Own, Job = job, Label = release.ReleaseInfo.Label,
                    Purpose = release.ReleaseInfo.Purpose, System = release.Source.System, Recipient = to.CompanyName,
                    RecipientCompanyId = to.CompanyId, Pieces = release.Members.Sum(m => m.Occurrences.Count), Files = files.Count,
                    SentAtUtc = DateTime.UtcNow,
                };
                model.Apply(sent);
                // Newest first, then the whole list is saved under the session's identity.
                _sent.Insert(0, model);
                SendHistory.Save(_baseUrl, _session.Identity, _sent);
                SendText.Text = $"Sent {sent.Title}: {sent.StatusText}" + (skipped.Count > 0 ? "\n  " + string.Join("\n  ", skipped) : "");
            }
            catch (Exception ex)
            {
                SendText.Text = "Not sent.";
                ShowError("Sending", ex);
            }
            finally
            {
                // In every outcome the flag is cleared and the buttons restored.
                _sending = false;
                ReadButton.IsEnabled = _probe?.Ok == true && _reading == null;
                SignOutButton.IsEnabled = _session != null;
                UpdateSend();
            }
        }

        // ───── What was sent ─────

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // History belongs to a session, so nothing is refreshed while signed out.
            if (_session == null) return;
            try
            {
                var client = Client;
                // Only sends not in a final state are asked for, over a snapshot of the list.
                foreach (var model in _sent.Where(m => !m.IsFinal).ToList())
                    model.Apply(await client.GetSubmission(model.SubmissionId));
                SendHistory.Save(_baseUrl, _session.Identity, _sent);
                // Redraws the list after its models were changed in place.
                SentList.Items.Refresh();
                // Rechecks whether the selected send can still be withdrawn.
                SentList_SelectionChanged(null, null);
            }
            catch (Exception ex) { ShowError("Checking what was sent", ex); }
        }

        /// <summary>
        /// Withdraw is offered only for a selected send that allows it.
        /// </summary>
        private void SentList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            WithdrawButton.IsEnabled = (SentList.SelectedItem as SentModel)?.CanWithdraw == true;

        private async void Withdraw_Click(object sender, RoutedEventArgs e)
        {
            if (!(SentList.SelectedItem is SentModel model) || !model.CanWithdraw) return;
            try
            {
                // The service's answer updates the model, which is then saved and redrawn like
                // Refresh_Click.
                model.Apply(await Client.Withdraw(model.SubmissionId));
                SendHistory.Save(_baseUrl, _session.Identity, _sent);
                SentList.Items.Refresh();
                SentList_SelectionChanged(null, null);
            }
            catch (Exception ex) { ShowError("Withdrawing", ex); }
        }

        // ───── The rest ─────

        private void ShowOffer(UpdateOffer offer)
        {
            // Kept even when null, so UpdateLink_Click finds no link.
            _offer = offer;
            if (offer == null) return;
            // e.g. the version, "is available.", then the offer's notes trimmed between spaces.
            UpdateText.Text = $"FabConnector {offer.Version} is available" +
                              (offer.Required ? " and required: this version is no longer supported." : ".") +
                              (string.IsNullOrWhiteSpace(offer.Latest.Notes) ? " " : " " + offer.Latest.Notes.Trim() + " ");
            // The banner only appears when there is an offer.
            UpdateBanner.Visibility = Visibility.Visible;
        }

        private void UpdateLink_Click(object sender, RoutedEventArgs e)
        {
            // Opens the link only when the offer has one.
            if (!string.IsNullOrWhiteSpace(_offer?.Latest.Url)) Open(_offer.Latest.Url);
        }

        private void SplitPdf_Click(object sender, RoutedEventArgs e) => PdfTools.PdfTools.ShowSplitWindow(this);

        private static void Open(string url)
        {
            // Shell execute opens the address with the system's default handler; a failure is only
            // logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Logger.Warn("Could not open " + url + ": " + ex.Message); }
        }
    }
}
