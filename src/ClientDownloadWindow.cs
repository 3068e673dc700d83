/*
 * Presents a modal window for downloading a game client. It loads a manifest in the background,
 * lets the user pick a folder, locales, a primary locale and a download source, shows the
 * estimated size and free disk space, and then runs a ClientDownloader install that the same
 * button can pause and resume. OnShown creates the diagnostic log and calls LoadCatalog.
 * LoadCatalog fills the locale list and calls UpdateSelection, which rebuilds the primary list and
 * calls UpdateEstimate, which enables Start. The busy flag, the cancellation source and the
 * updatingSelection guard are shared by these handlers. Transport events are marshalled back to
 * the UI thread, and a close request during a run is deferred until the run has unwound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeltaLor {
    /// <summary>
    /// On success InstalledResult is set and DialogResult is OK. When the user picks an existing
    /// install instead, SelectExisting is true and InstalledResult stays unset.
    /// </summary>
    internal sealed class ClientDownloadWindow : Form {
        private readonly string language;
        private readonly string preferredLocale;
        /// <summary>
        /// Manifest source, run on the thread pool by LoadCatalog. It defaults to
        /// ClientCatalog.Load when the caller passes none.
        /// </summary>
        private readonly Func<ClientManifest> loadManifest;
        /// <summary>
        /// In preview mode no diagnostic log is created, Start never begins a download, the guide
        /// button does nothing, and both diagnostic buttons stay disabled.
        /// </summary>
        private readonly bool preview;
        private readonly CheckedListBox languages = new CheckedListBox();
        private readonly ComboBox primary = new ComboBox();
        private readonly ComboBox downloadSource = new ComboBox();
        private readonly TextBox directory = new TextBox();
        private readonly Label size = new Label();
        private readonly Label space = new Label();
        private readonly Label status = new Label();
        private readonly Label details = new Label();
        private readonly Label diagnosticStatus = new Label();
        private readonly Label sourceFile = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button browse, start, existing, guide, close, openLog, copyDiagnostic;
        /// <summary>
        /// Stays null in preview mode, so Record and the progress logging become no-ops.
        /// </summary>
        private DownloadDiagnosticLog diagnosticLog;
        /// <summary>
        /// Latest figures from ShowProgress, reset to zero at the start of each run.
        /// </summary>
        private long lastCompleted, lastTotal, lastNetwork;
        /// <summary>
        /// Maps a chunk hash to the path of a file containing that chunk, so transport events can
        /// show which file is being fetched. Lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, string> objectPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set from transport events so progress and cancellation messages can name the source
        /// currently in use.
        /// </summary>
        private string currentSource = "", currentPublicPath = "";
        private CancellationTokenSource cancellation;
        private ClientManifest manifest;
        private readonly System.Diagnostics.Stopwatch transferClock = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// busy is true while an install runs. closeRequested records a close attempt made during
        /// that run. updatingSelection suppresses the list and combo handlers while code changes
        /// their state.
        /// </summary>
        private bool busy, closeRequested, updatingSelection;
        internal ClientInstallResult InstalledResult { get; private set; }
        internal bool SelectExisting { get; private set; }

        /// <summary>
        /// Builds the whole layout in code. gameLocale is tried first when choosing the initially
        /// checked locale, and catalog overrides the manifest loader.
        /// </summary>
        internal ClientDownloadWindow(string language, string gameLocale = "", Func<ClientManifest> catalog = null, bool preview = false) {
            this.language = Words.Normalize(language);
            preferredLocale = gameLocale;
            loadManifest = catalog ?? ClientCatalog.Load;
            this.preview = preview;
            Text = DownloadWords.Get(language, "title") + " · CALDANO.PARTY";
            Font = new System.Drawing.Font("Segoe UI", 10f); AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(760, 704); MinimumSize = new System.Drawing.Size(660, 650);
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = MinimizeBox = ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = System.Drawing.Color.FromArgb(9, 26, 21); ForeColor = Art.Pale;
            var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BackColor };
            Controls.Add(scroller);
            var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Padding = new Padding(24, 18, 24, 8) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); scroller.Controls.Add(panel);
            Add(panel, DownloadWords.Get(language, "title") + " · 1.60.1.70450", 19f, Art.Gold, 9); Add(panel, DownloadWords.Get(language, "intro"), 10f, Art.Pale, 16);
            Add(panel, DownloadWords.Get(language, "folder"), 10f, Art.Gold, 5);
            var folder = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 0, 0, 14) };
            folder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); folder.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112)); panel.Controls.Add(folder);
            directory.ReadOnly = true; directory.Dock = DockStyle.Fill; directory.BackColor = System.Drawing.Color.FromArgb(20, 47, 36); directory.ForeColor = Art.Pale; directory.BorderStyle = BorderStyle.FixedSingle;
            // The default target folder is a Games subfolder of the user profile. The box is
            // read-only, so it changes only through Browse.
            directory.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games");
            directory.AccessibleName = DownloadWords.Get(language, "folder");
            folder.Controls.Add(directory, 0, 0);
            browse = Button(DownloadWords.Get(language, "browse")); browse.Dock = DockStyle.Fill; browse.Margin = new Padding(8, 0, 0, 0);
            browse.Click += delegate { Browse(); };
            folder.Controls.Add(browse, 1, 0);
            Add(panel, DownloadWords.Get(language, "languages"), 10f, Art.Gold, 5);
            languages.Dock = DockStyle.Top; languages.Height = 210; languages.IntegralHeight = false; languages.CheckOnClick = true;
            languages.BackColor = System.Drawing.Color.FromArgb(15, 38, 29); languages.ForeColor = Art.Pale; languages.BorderStyle = BorderStyle.FixedSingle;
            languages.AccessibleName = DownloadWords.Get(language, "languages");
            // ItemCheck fires before the checked state changes, so UpdateSelection is posted to
            // run afterwards and read the new CheckedItems. The post is skipped before the handle
            // exists, because BeginInvoke needs one, and during programmatic changes.
            languages.ItemCheck += delegate { if (IsHandleCreated && !updatingSelection) BeginInvoke(new Action(UpdateSelection)); };
            panel.Controls.Add(languages);
            Add(panel, DownloadWords.Get(language, "choice"), 9f, Art.Muted, 8);
            var primaryRow = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
            primaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            primaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.Controls.Add(primaryRow);
            primaryRow.Controls.Add(new Label { Text = DownloadWords.Get(language, "primary"), AutoSize = true, ForeColor = Art.Gold, Dock = DockStyle.Fill, Padding = new Padding(0, 5, 0, 0) }, 0, 0);
            primary.Name = "gamePrimary";
            primary.DropDownStyle = ComboBoxStyle.DropDownList; primary.Dock = DockStyle.Fill;
            primary.AccessibleName = DownloadWords.Get(language, "primary");
            // Programmatic changes inside UpdateSelection are ignored here, because
            // UpdateSelection calls UpdateEstimate once at its end.
            primary.SelectedIndexChanged += delegate { if (!updatingSelection) UpdateEstimate(); };
            primaryRow.Controls.Add(primary, 1, 0);
            var sourceRow = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
            sourceRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            sourceRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.Controls.Add(sourceRow);
            sourceRow.Controls.Add(new Label { Text = DownloadWords.Get(language, "source"), AutoSize = true, ForeColor = Art.Gold, Dock = DockStyle.Fill, Padding = new Padding(0, 5, 0, 0) }, 0, 0);
            downloadSource.Name = "downloadSource";
            downloadSource.DropDownStyle = ComboBoxStyle.DropDownList; downloadSource.Dock = DockStyle.Fill;
            downloadSource.AccessibleName = DownloadWords.Get(language, "source");
            // The item order matters: SelectedSourceId maps index 0 to automatic, 1 to mirror and
            // 2 to primary.
            foreach (string label in new[] { "source_auto", "source_mirror", "source_primary" })
                downloadSource.Items.Add(DownloadWords.Get(language, label));
            downloadSource.SelectedIndex = 0;
            sourceRow.Controls.Add(downloadSource, 1, 0);
            foreach (Label label in new[] { size, space, status, details, sourceFile, diagnosticStatus }) {
                label.AutoSize = true; label.MaximumSize = new System.Drawing.Size(700, 0); label.Dock = DockStyle.Top;
                label.Margin = new Padding(0, 2, 0, 4);
                panel.Controls.Add(label);
            }
            size.ForeColor = Art.Gold; space.ForeColor = Art.Muted; details.ForeColor = sourceFile.ForeColor = diagnosticStatus.ForeColor = Art.Muted;
            details.Font = sourceFile.Font = diagnosticStatus.Font = new System.Drawing.Font(Font.FontFamily, 9f);
            status.Text = DownloadWords.Get(language, "loading");
            status.AccessibleRole = AccessibleRole.StaticText;
            var diagnostic = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 4, 0, 4) };
            panel.Controls.Add(diagnostic);
            openLog = Button(DownloadWords.Get(language, "open_log"));
            copyDiagnostic = Button(DownloadWords.Get(language, "copy_diagnostic"));
            openLog.Font = copyDiagnostic.Font = new System.Drawing.Font(Font.FontFamily, 9f);
            // Both buttons start disabled. UpdateDiagnosticControls enables them once a log
            // exists.
            openLog.Enabled = copyDiagnostic.Enabled = false;
            openLog.Click += delegate { OpenLog(); };
            copyDiagnostic.Click += delegate { CopyDiagnostic(); };
            diagnostic.Controls.Add(openLog); diagnostic.Controls.Add(copyDiagnostic);
            // A maximum of 1000 lets ShowProgress report progress in tenths of a percent.
            bar.Dock = DockStyle.Top; bar.Height = 14; bar.Maximum = 1000; bar.Margin = new Padding(0, 4, 0, 10);
            panel.Controls.Add(bar);
            // Docked to the form rather than placed inside the scroller, so the action buttons
            // stay visible while the content scrolls.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(24, 8, 14, 14), WrapContents = true, BackColor = BackColor };
            Controls.Add(actions);
            // Start stays disabled until UpdateEstimate finds at least one checked locale and a
            // primary locale.
            start = Button(DownloadWords.Get(language, "start")); start.BackColor = System.Drawing.Color.FromArgb(42, 80, 54); start.ForeColor = Art.Gold; start.Enabled = false;
            start.Click += delegate { StartOrPause(); }; actions.Controls.Add(start);
            existing = Button(DownloadWords.Get(language, "existing"));
            // Closes with OK but without InstalledResult, and signals the choice through
            // SelectExisting.
            existing.Click += delegate { SelectExisting = true; DialogResult = DialogResult.OK; Close(); };
            actions.Controls.Add(existing);
            close = Button(DownloadWords.Get(language, "close")); close.Click += delegate { Close(); }; actions.Controls.Add(close);
            guide = Button(DownloadWords.Get(language, "guide")); guide.Font = new System.Drawing.Font(Font.FontFamily, 9f);
            guide.Click += delegate { if (!preview) using (ClientInstallWindow alternative = new ClientInstallWindow(this.language)) alternative.ShowDialog(this); };
            actions.Controls.Add(guide);
            AcceptButton = start; CancelButton = close;
        }
        /// <summary>
        /// Shared factory so every button in the window gets the same flat, themed look.
        /// </summary>
        internal static Button Button(string text) { return new Button { Text = text, AutoSize = true, MinimumSize = new System.Drawing.Size(0, 36), Padding = new Padding(10, 5, 10, 5), Margin = new Padding(0, 0, 8, 8), FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(22, 57, 44), ForeColor = Art.Pale, UseVisualStyleBackColor = false, Cursor = Cursors.Hand }; }
        /// <summary>
        /// Labels above 15pt are bold. UseMnemonic is off so an ampersand in translated text is
        /// shown literally.
        /// </summary>
        private static void Add(TableLayoutPanel panel, string text, float font, System.Drawing.Color color, int bottom) {
            panel.Controls.Add(new Label { Text = text, Font = new System.Drawing.Font("Segoe UI", font, font > 15f ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular), AutoSize = true, MaximumSize = new System.Drawing.Size(700, 0), Dock = DockStyle.Top, ForeColor = color, Margin = new Padding(0, 0, 0, bottom), UseMnemonic = false });
        }
        /// <summary>
        /// The diagnostic log is created only once the window is on screen, and only outside
        /// preview mode. The catalog load starts after that so its first entry can be recorded.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            if (!preview) diagnosticLog = DownloadDiagnosticLog.CreateDefault("1.0.7");
            UpdateDiagnosticControls();
            LoadCatalog();
        }

        /// <summary>
        /// async void, so every failure must be caught here. A catalog failure disables Start and
        /// both locale controls, leaving only the folder, existing, guide and close actions usable.
        /// </summary>
        private async void LoadCatalog() {
            try {
                Record(new ClientDownloadDiagnosticEntry("catalog_loading", "catalog", "", "", 0));
                // The load runs off the UI thread. The await resumes on the UI thread, so the
                // controls below are touched safely.
                var loaded = await Task.Run(loadManifest);
                manifest = loaded;
                // The window may have closed while the manifest was loading.
                if (IsDisposed || Disposing) return;
                objectPaths.Clear();
                // Files are visited in ordinal path order, so a chunk shared by several files maps
                // to the path that sorts first. A chunk in both b.dat and a.dat maps to a.dat.
                foreach (ClientFileSpec file in manifest.Files.OrderBy(f => f.Path, StringComparer.Ordinal))
                    foreach (ClientChunkSpec chunk in file.Chunks)
                        if (!objectPaths.ContainsKey(chunk.Sha256)) objectPaths.Add(chunk.Sha256, file.Path);
                if (diagnosticLog != null) diagnosticLog.SetCatalog(manifest.ManifestSha256, manifest.Files.Select(f => f.Path));
                Record(new ClientDownloadDiagnosticEntry("catalog_ready", "catalog", "", "", 0));
                // The guard keeps the ItemCheck handler from posting an UpdateSelection for each
                // item checked below.
                updatingSelection = true;
                foreach (ClientLocaleSpec locale in manifest.Locales) languages.Items.Add(new LocaleItem(locale));
                // Order of preference is the game locale, then ruRU for a Russian interface, then
                // enUS, then the first listed locale. With language "ru", no matching game locale
                // and ruRU present, ruRU is checked. An empty locale list makes the final index
                // throw, and that exception lands in the catch block.
                string preferred = manifest.Locales.Any(l => l.Id == preferredLocale) ? preferredLocale :
                    (language == "ru" && manifest.Locales.Any(l => l.Id == "ruRU") ? "ruRU" : (manifest.Locales.Any(l => l.Id == "enUS") ? "enUS" : manifest.Locales[0].Id));
                // Leaves exactly the preferred locale checked.
                for (int index = 0; index < languages.Items.Count; index++)
                    languages.SetItemChecked(index, ((LocaleItem)languages.Items[index]).Spec.Id == preferred);
                updatingSelection = false;
                status.Text = "";
                // Called directly because the ItemCheck posts were suppressed above.
                UpdateSelection();
            } catch (Exception error) {
                if (IsDisposed || Disposing) return;
                ShowFailure(error, true); start.Enabled = false; languages.Enabled = primary.Enabled = false;
            }
        }
        /// <summary>
        /// Ignored during a download. After a new folder is chosen the estimate is refreshed, since
        /// free space depends on the drive.
        /// </summary>
        private void Browse() {
            if (busy) return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = DownloadWords.Get(language, "folder"); dialog.ShowNewFolderButton = true;
                if (System.IO.Directory.Exists(directory.Text)) dialog.SelectedPath = directory.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) { directory.Text = dialog.SelectedPath; UpdateEstimate(); }
            }
        }
        /// <summary>
        /// Ids of the checked locales, in list order.
        /// </summary>
        internal string[] SelectedLocales { get { return languages.CheckedItems.Cast<LocaleItem>().Select(x => x.Spec.Id).ToArray(); } }
        internal string PrimaryLocale { get { return primary.SelectedItem == null ? "" : ((LocaleItem)primary.SelectedItem).Spec.Id; } }
        /// <summary>
        /// Rebuilds the primary list from the checked locales. The previous primary is kept if it
        /// is still checked, otherwise the first entry is chosen. With enUS and ruRU checked and
        /// ruRU previously primary, index 1 is kept. If the previous primary was unchecked, index 0
        /// is used.
        /// </summary>
        private void UpdateSelection() {
            if (busy || manifest == null || IsDisposed) return;
            // The guard stops SelectedIndexChanged from triggering UpdateEstimate while the list
            // is refilled. UpdateEstimate runs once at the end.
            string previous = PrimaryLocale; updatingSelection = true; primary.Items.Clear();
            foreach (LocaleItem locale in languages.CheckedItems) primary.Items.Add(locale);
            if (primary.Items.Count > 0) {
                int keep = 0; for (int index = 0; index < primary.Items.Count; index++) if (((LocaleItem)primary.Items[index]).Spec.Id == previous) keep = index;
                primary.SelectedIndex = keep;
            }
            updatingSelection = false; UpdateEstimate();
        }
        /// <summary>
        /// Sums the size of every file with no locale requirement plus every file required by any
        /// checked locale. With a 100-byte shared file, 40 bytes for enUS and 30 for ruRU, checking
        /// enUS alone gives 140.
        /// </summary>
        private void UpdateEstimate() {
            if (busy || manifest == null || IsDisposed) return;
            var selected = new HashSet<string>(SelectedLocales, StringComparer.Ordinal);
            long total = manifest.Files.Where(f => f.RequiredForLocales.Count == 0 || f.RequiredForLocales.Any(selected.Contains)).Sum(f => f.Bytes);
            // The total is passed twice to the format, for both placeholders the text uses.
            size.Text = selected.Count == 0 ? DownloadWords.Get(language, "select") : DownloadWords.Get(language, "size", DownloadWords.Size(total), DownloadWords.Size(total));
            // Free space is read from the root of the chosen folder. Any failure, such as an
            // unusable path, just blanks the line.
            try { space.Text = DownloadWords.Get(language, "space", DownloadWords.Size(new DriveInfo(Path.GetPathRoot(directory.Text)).AvailableFreeSpace)); }
            catch (Exception) { space.Text = ""; }
            start.Enabled = selected.Count > 0 && primary.SelectedItem != null;
        }

        /// <summary>
        /// The same button starts and pauses. While busy, a click cancels the token, and the
        /// awaiting invocation below then handles the cancellation in its catch and finally blocks.
        /// Start stays disabled until that happens.
        /// </summary>
        private async void StartOrPause() {
            if (busy) { start.Enabled = false; status.Text = DownloadWords.Get(language, "pausing"); cancellation.Cancel(); return; }
            if (preview || manifest == null || SelectedLocales.Length == 0) return;
            // Each run gets a fresh cancellation source and clears any earlier close request.
            var paused = new CancellationTokenSource(); cancellation = paused; busy = true; closeRequested = false;
            lastCompleted = lastTotal = lastNetwork = 0; currentSource = currentPublicPath = ""; sourceFile.Text = "";
            SetBusy(); transferClock.Restart();
            try {
                // The folder is validated, created if missing, then checked for reparse-point
                // parents again, so the path that now exists is checked as well.
                string output = DownloadSafety.LocalDirectory(directory.Text); DownloadSafety.RejectReparseParents(output);
                if (!Directory.Exists(output)) Directory.CreateDirectory(output);
                DownloadSafety.RejectReparseParents(output);
                var plan = ClientDownloadPlan.Create(manifest, output, SelectedLocales, PrimaryLocale);
                // A finalizer is supplied only for the casc-v7-locales layout. Other layouts pass
                // null.
                IClientInstallFinalizer finalizer = manifest.Layout == "casc-v7-locales" ? new CascClientInstallFinalizer() : null;
                // Automatic mode (empty id) hands the downloader all release sources. Otherwise
                // only the source whose id matches is used.
                ClientDownloadSource[] sources = SelectedSourceId.Length == 0 ? ClientDownloadSources.Release :
                    ClientDownloadSources.Release.Where(source => source.Id == SelectedSourceId).ToArray();
                using (ClientDownloader downloader = new ClientDownloader(sources,
                    "CALDANO.Party.Launcher/1.0.7", finalizer, ObserveTransport)) {
                    ClientInstallResult installed = await downloader.InstallAsync(plan,
                        new Progress<ClientDownloadProgress>(ShowProgress), paused.Token);
                    // busy is cleared before Close so OnFormClosing does not treat this close as
                    // an interruption.
                    busy = false; InstalledResult = installed; DialogResult = DialogResult.OK; Close();
                }
            } catch (OperationCanceledException) { Record(new ClientDownloadDiagnosticEntry("download_cancelled", "cancelled", currentSource, "", 0)); if (!IsDisposed) status.Text = DownloadWords.Get(language, "paused"); }
            catch (Exception error) { if (!IsDisposed) ShowFailure(error, false); }
            finally { transferClock.Stop(); busy = false; cancellation = null; paused.Dispose(); if (!IsDisposed && !Disposing) { SetBusy(); if (closeRequested) Close(); } }
        }
        internal string SelectedSourceId { get { return downloadSource.SelectedIndex == 1 ? "mirror" : (downloadSource.SelectedIndex == 2 ? "primary" : ""); } }
        /// <summary>
        /// Locks every selection control while busy. Start becomes Pause and stays clickable so the
        /// run can be paused.
        /// </summary>
        private void SetBusy() { browse.Enabled = existing.Enabled = guide.Enabled = languages.Enabled = primary.Enabled = downloadSource.Enabled = !busy; start.Text = DownloadWords.Get(language, busy ? "pause" : "start"); start.Enabled = busy || (manifest != null && SelectedLocales.Length > 0); }
        /// <summary>
        /// Reports arriving after busy is cleared are dropped, so a late report cannot overwrite
        /// the final or paused status.
        /// </summary>
        private void ShowProgress(ClientDownloadProgress progress) {
            if (IsDisposed || Disposing || !busy) return;
            // Any stage not named here is shown as complete.
            string stage = progress.Stage == ClientDownloadStage.Preparing ? "preparing" : progress.Stage == ClientDownloadStage.VerifyingExisting ? "checking" : progress.Stage == ClientDownloadStage.Downloading ? "downloading" : progress.Stage == ClientDownloadStage.Verifying ? "verifying" : progress.Stage == ClientDownloadStage.Committing ? "committing" : "complete";
            status.Text = stage == "downloading" && currentSource.Length > 0 ? DownloadWords.Get(language, "downloading_source", DownloadDiagnosticSafety.Host(currentSource)) : DownloadWords.Get(language, stage);
            lastCompleted = progress.BytesCompleted; lastTotal = progress.BytesTotal; lastNetwork = progress.NetworkBytesTransferred;
            if (diagnosticLog != null) diagnosticLog.Progress(stage, lastCompleted, lastTotal, lastNetwork, progress.CurrentPath);
            // Progress in tenths of a percent. For 250 of 1000 bytes the bar is set to 250. A zero
            // total gives 0, and Math.Min caps any over-report at 1000.
            bar.Value = progress.BytesTotal == 0 ? 0 : (int)Math.Min(1000, progress.BytesCompleted * 1000.0 / progress.BytesTotal);
            // Average network speed since this run started, shown only while downloading. For
            // 10,485,760 bytes over 5 seconds it is 2,097,152 bytes per second, formatted by
            // DownloadWords.Size.
            string speed = progress.Stage == ClientDownloadStage.Downloading && transferClock.Elapsed.TotalSeconds > 0
                ? DownloadWords.Size((long)(progress.NetworkBytesTransferred / transferClock.Elapsed.TotalSeconds)) + "/s" : "";
            details.Text = DownloadWords.Get(language, "progress", DownloadWords.Size(progress.BytesCompleted), DownloadWords.Size(progress.BytesTotal), speed);
            UpdateDiagnosticControls();
        }
        private void Record(ClientDownloadDiagnosticEntry entry) { if (diagnosticLog != null) diagnosticLog.Record(entry); }
        /// <summary>
        /// Callback passed to the downloader. The entry is recorded straight away, and the UI
        /// update is posted through BeginInvoke. An InvalidOperationException from BeginInvoke, for
        /// example when the handle is gone, is swallowed.
        /// </summary>
        private void ObserveTransport(ClientDownloadDiagnosticEntry entry) {
            Record(entry);
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try {
                BeginInvoke(new Action(() => {
                    if (IsDisposed || Disposing || !busy) return;
                    currentSource = entry.SourceId;
                    string public_path;
                    // Only entries carrying a known chunk hash update the file line. Other entries
                    // leave the last file shown.
                    if (entry.ObjectSha256.Length > 0 && objectPaths.TryGetValue(entry.ObjectSha256, out public_path)) {
                        currentPublicPath = public_path;
                        sourceFile.Text = DownloadWords.Get(language, "file", public_path);
                    }
                    // A request names the host being contacted. A source switch announces the
                    // mirror host.
                    if (entry.Phase == "request") status.Text = DownloadWords.Get(language, "connecting", DownloadDiagnosticSafety.Host(entry.SourceId));
                    else if (entry.Phase == "source_switch") status.Text = DownloadWords.Get(language, "mirror", DownloadDiagnosticSafety.Host(entry.SourceId));
                    UpdateDiagnosticControls();
                }));
            } catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Reuses the detailed entry carried by a ClientDownloadException when present. Otherwise
        /// it builds one from the exception's code, the classifier result, or catalog_error for a
        /// catalog failure. The entry is recorded and then turned into a translated message plus
        /// short and full error codes.
        /// </summary>
        private void ShowFailure(Exception error, bool catalog) {
            var download = error as ClientDownloadException;
            var entry = download != null && download.Details != null ? download.Details : new ClientDownloadDiagnosticEntry(
                download != null ? download.Code : (catalog ? "catalog_error" : DownloadFailureClassifier.Classify(error, false)),
                catalog ? "catalog" : "error", currentSource, "", 0);
            Record(entry);
            string code = entry.Code;
            string shortCode = DownloadFailureClassifier.ShortCode(code, entry.HttpStatus);
            // Download errors are matched on specific codes first, then on the short code family.
            // HTTP failures with a status get error_http, other http_ codes get
            // error_http_unknown, and anything else gets the generic error. Catalog errors
            // distinguish only an unpublished catalog.
            string key = !catalog ? (code == "target_exists" ? "target_exists" : code == "disk_space" ? "space_insufficient" :
                shortCode == "D-FOLDER" ? "error_folder" : shortCode == "D-DNS" ? "error_dns" : shortCode == "D-TLS" ? "error_tls" :
                shortCode == "D-CONNECT" ? "error_connect" : shortCode == "D-TIMEOUT" ? "error_timeout" : shortCode == "D-HASH" ? "error_hash" :
                shortCode == "D-RESUME" ? "error_resume" : shortCode == "D-NETWORK" ? "error_network" :
                code == "http_status" && entry.HttpStatus.HasValue ? "error_http" :
                code.StartsWith("http_", StringComparison.Ordinal) ? "error_http_unknown" : "error") :
                (code == "catalog_unpublished" ? "unavailable" : "error_catalog");
            // error_http includes the status number, and the generic error includes the raw code.
            string text = key == "error_http" ? DownloadWords.Get(language, key, entry.HttpStatus.Value) :
                key == "error" ? DownloadWords.Get(language, key, code) : DownloadWords.Get(language, key);
            status.Text = text + Environment.NewLine + DownloadWords.Get(language, "error_code", shortCode, code);
            // Only the host of the failing source is shown.
            if (entry.SourceId.Length > 0) sourceFile.Text = DownloadDiagnosticSafety.Host(entry.SourceId);
            UpdateDiagnosticControls();
        }
        /// <summary>
        /// Open Log needs a log that reports itself available. Copy works with any log, and the
        /// status tells the user whether the log is ready or held only in memory.
        /// </summary>
        private void UpdateDiagnosticControls() {
            openLog.Enabled = !preview && diagnosticLog != null && diagnosticLog.Available;
            copyDiagnostic.Enabled = !preview && diagnosticLog != null;
            diagnosticStatus.Text = preview ? "" : (diagnosticLog == null ? DownloadWords.Get(language, "diagnostic_memory") :
                DownloadWords.Get(language, diagnosticLog.Available ? "diagnostic_ready" : "diagnostic_memory", diagnosticLog.SessionId));
        }
        /// <summary>
        /// A missing log or one that cannot be opened takes the same path as a failed launch: an
        /// information box rather than an exception.
        /// </summary>
        private void OpenLog() {
            try {
                if (diagnosticLog == null || !diagnosticLog.CanOpen()) throw new IOException();
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + diagnosticLog.CurrentPath + "\"") { UseShellExecute = true });
            } catch (Exception) { MessageBox.Show(this, DownloadWords.Get(language, "diagnostic_failed"), "CALDANO.PARTY", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        /// <summary>
        /// Clipboard failures are reported with the same message used by OpenLog.
        /// </summary>
        private void CopyDiagnostic() {
            try {
                if (diagnosticLog == null) return;
                Clipboard.SetText(diagnosticLog.CopyText());
                diagnosticStatus.Text = DownloadWords.Get(language, "diagnostic_copied");
            } catch (Exception) { MessageBox.Show(this, DownloadWords.Get(language, "diagnostic_failed"), "CALDANO.PARTY", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        /// <summary>
        /// Closing during a download only cancels it. The finally block in StartOrPause closes the
        /// window once the run has unwound.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (busy) { closeRequested = true; cancellation.Cancel(); e.Cancel = true; status.Text = DownloadWords.Get(language, "pausing"); return; }
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Checks exactly the given ids without posting ItemCheck updates, rebuilds the primary
        /// list, then selects primaryId. An id not in the list leaves the primary chosen by
        /// UpdateSelection.
        /// </summary>
        internal void PreviewSetSelected(string[] ids, string primaryId) {
            updatingSelection = true;
            for (int i = 0; i < languages.Items.Count; i++) languages.SetItemChecked(i, ids.Contains(((LocaleItem)languages.Items[i]).Spec.Id));
            updatingSelection = false; UpdateSelection();
            for (int i = 0; i < primary.Items.Count; i++) if (((LocaleItem)primary.Items[i]).Spec.Id == primaryId) primary.SelectedIndex = i;
            UpdateEstimate();
        }
        private sealed class LocaleItem {
            internal readonly ClientLocaleSpec Spec;
            internal LocaleItem(ClientLocaleSpec spec) { Spec = spec; }
            /// <summary>
            /// The list and combo show the native name followed by the locale id in parentheses.
            /// </summary>
            public override string ToString() { return Spec.NativeName + " (" + Spec.Id + ")"; }
        }
    }
}
