/*
 * A borderless launcher window draws its scene through Art at a scale computed when it is shown,
 * and lays out BrandedButtons from design rectangles given in a 1120×700 space. Button clicks lead
 * to launching the game, installing the client, choosing folders, switching languages and opening
 * web pages. Each action changes ViewState or one of the busy flags, then calls UpdateLabels,
 * which derives every button's text and enabled state from them. Engine events and store-update
 * progress reach the UI thread through Ui. In smoke mode clicks do nothing and preferences start
 * as defaults; after showing, the window writes a screenshot and a JSON report, then closes
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SeltaLor
{
    /// <summary>
    /// The busy flags, update fields and tray are shared by async handlers that resume with
    /// ConfigureAwait(true) or run through Ui, so they are touched on the UI thread.
    /// </summary>
    sealed class LauncherWindow : Form
    {
        /// <summary>
        /// These native calls are used only by OnMouseDown.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Passed to Art.Draw on every paint; holds the language, folder, notice, realm snapshot
        /// and game phase.
        /// </summary>
        readonly ViewState state = new ViewState();
        /// <summary>
        /// Every button made by Add: 7 fixed buttons, 3 language buttons and 3 more give the 13
        /// controls that the smoke report checks for.
        /// </summary>
        readonly List<BrandedButton> buttons = new List<BrandedButton>();
        readonly Preferences preferences;
        /// <summary>
        /// When true, Add suppresses every click action, and RefreshStatus and Launch return at
        /// once.
        /// </summary>
        readonly bool smoke;
        readonly string smokePath;
        readonly Engine engine = new Engine();
        /// <summary>
        /// Ticks every 30 seconds into RefreshStatus; it is started only outside smoke mode and
        /// stopped on closing.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 30000 };
        BrandedButton play, register, install, folder, website, news, refresh, minimize, close, gameLanguage;
        /// <summary>
        /// A forcedScale above zero replaces the computed scale, and language is honoured only in
        /// smoke mode; otherwise the saved preference wins.
        /// </summary>
        internal LauncherWindow(bool smokeMode = false, string proofPath = "", float forcedScale = 0f, string language = "en")
        {
            smoke = smokeMode; smokePath = proofPath; previewScale = forcedScale;
            preferences = smoke ? new Preferences() : Preferences.Load();
            state.Language = smoke ? Words.Normalize(language) : preferences.Language;
            state.Folder = preferences.Folder;
            Text = "CALDANO.PARTY · Trinity WoW Forever Actual";
            // 1120×700 is the design size that every rectangle below is expressed in; OnShown
            // multiplies it by scale.
            FormBorderStyle = FormBorderStyle.None; ClientSize = new Size(1120, 700);
            AutoScaleMode = AutoScaleMode.None; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(5, 15, 10); DoubleBuffered = true; MaximizeBox = false; KeyPreview = true;
            // If the embedded icon cannot be loaded, the form keeps its default icon.
            try { using (var icon = new MemoryStream(Config.Resource("CALDANO.Icon"))) Icon = new Icon(icon); } catch { }
            // Only smoke runs with a forced scale get this larger size cap, so preview scales
            // above 1 are not clamped by the default limits.
            if (smoke && previewScale > 0f) MaximumSize = new Size(4096, 4096);
            play = Add(Art.PlayRect, "", "primary", () => Launch());
            register = Add(Art.RegisterRect, "", "secondary", () => OpenWeb("/#register"));
            install = Add(Art.InstallRect, "", "install", () => InstallClient());
            folder = Add(Art.FolderRect, "", "folder", () => ChooseFolder());
            website = Add(new Rectangle(347, 32, 90, 36), "", "nav", () => OpenWeb(""));
            news = Add(new Rectangle(444, 32, 90, 36), "", "nav", () => OpenWeb("/#news"));
            refresh = Add(Art.RefreshRect, "", "refresh", () => RefreshStatus());
            // Each iteration copies its code into a local so every button's closure switches to
            // its own language.
            foreach (var b in new[] { new { Lang = "ru", X = 814 }, new { Lang = "uk", X = 862 }, new { Lang = "en", X = 910 } })
            {
                var code = b.Lang;
                var button = Add(new Rectangle(b.X, 32, 42, 34), code == "uk" ? "UK" : code.ToUpperInvariant(), "language", () => SetLanguage(code));
                button.AccessibleName = code == "uk" ? "Українська" : code == "ru" ? "Русский" : "English";
            }
            gameLanguage = Add(new Rectangle(385, 572, 152, 25), "", "nav", () => ChooseGameLanguage());
            minimize = Add(new Rectangle(996, 31, 38, 34), "", "minimize", () => WindowState = FormWindowState.Minimized);
            close = Add(new Rectangle(1040, 31, 38, 34), "", "close", () => Close());
            // Enter triggers the play button.
            AcceptButton = play;
            play.TabIndex = 0; install.TabIndex = 1; folder.TabIndex = 2; register.TabIndex = 3;
            timer.Tick += (_, __) => RefreshStatus();
            // Phases 0–2 set a localized notice and count as playing in UpdateLabels; phases 3 and
            // 4 reset GamePhase to -1 with an empty notice. Every phase clears launchBusy, which
            // is what releases the lock Launch leaves set after a successful start.
            engine.Phase += phase => Ui(delegate
            {
                state.GamePhase = phase; launchBusy = false;
                state.Notice = phase == 0 ? Words.Get(state.Language, "keyStarting") : phase == 1 ? Words.Get(state.Language, "keyWaiting") : phase == 2 ? Words.Get(state.Language, "keyReady") : "";
                if (phase == 3 || phase == 4) state.GamePhase = -1;
                UpdateLabels();
            });
            // Engine errors become a localized launchError notice that is also shown in a warning
            // box.
            engine.Error += code => Ui(delegate { state.Notice = Words.Get(state.Language, "launchError", code); MessageBox.Show(this, state.Notice, "CALDANO.PARTY", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); });
            UpdateLabels();
        }

        /// <summary>
        /// Creates the button at its design rectangle and registers it in both Controls and buttons
        /// so OnShown can rescale it; the wrapper drops the action in smoke mode.
        /// </summary>
        BrandedButton Add(Rectangle rect, string text, string variant, Action action)
        {
            var b = new BrandedButton(rect, text, variant);
            b.Click += (_, __) => { if (!smoke) action(); };
            Controls.Add(b); buttons.Add(b); return b;
        }
        /// <summary>
        /// Calls from other threads are posted without waiting; after disposal nothing runs, and an
        /// InvalidOperationException from a window without a usable handle just drops the call.
        /// </summary>
        void Ui(Action action)
        {
            if (IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke(action); else action(); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Zero means compute the scale from DPI and screen size in OnShown.
        /// </summary>
        readonly float previewScale;
        /// <summary>
        /// Stays 1 until OnShown; painting, the drag band test and button bounds all depend on it.
        /// </summary>
        float scale = 1f;
        /// <summary>
        /// Art.Draw works in design coordinates; the transform maps them to pixels, and
        /// Save/Restore keeps that transform from leaking into the caller's Graphics.
        /// </summary>
        internal void PaintScene(Graphics graphics, Point offset)
        {
            var state0 = graphics.Save();
            try { graphics.TranslateTransform(offset.X, offset.Y); graphics.ScaleTransform(scale, scale); Art.Draw(graphics, state); }
            finally { graphics.Restore(state0); }
        }
        protected override void OnPaint(PaintEventArgs e) { PaintScene(e.Graphics, Point.Empty); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left presses within the top 90 design units qualify, for example Y below 117
            // pixels at scale 1.3; capture is released before the message is sent to this window's
            // handle.
            if (e.Button == MouseButtons.Left && e.Y < 90 * scale) { ReleaseCapture(); SendMessage(Handle, 0x00A1, new IntPtr(2), IntPtr.Zero); }
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            var work = Screen.FromControl(this).WorkingArea;
            float dpi = 96f; using (var graphics = CreateGraphics()) dpi = graphics.DpiX;
            // Example: DPI 144 gives 1.5, but a 1366×728 work area gives min(1334/1120, 696/700) ≈
            // 0.994, so scale is 0.994; it never drops below 0.65, even if the window then
            // overflows the screen.
            scale = previewScale > 0f ? previewScale : Math.Max(.65f, Math.Min(dpi / 96f, Math.Min((work.Width - 32f) / 1120f, (work.Height - 32f) / 700f)));
            SuspendLayout();
            // Casting truncates, so 1120 × 0.994 gives 1113 pixels.
            ClientSize = new Size((int)(1120 * scale), (int)(700 * scale));
            foreach (var b in buttons)
            {
                // Bounds come from DesignBounds rather than the current Bounds, so scaling is
                // never applied twice.
                var r = b.DesignBounds; b.Bounds = new Rectangle((int)(r.X * scale), (int)(r.Y * scale), (int)(r.Width * scale), (int)(r.Height * scale));
            }
            // The size changed after the constructor centred the form, so it is centred again.
            ResumeLayout(); CenterToScreen(); Invalidate(true);
            // Smoke with a path captures and exits; smoke without a path starts nothing; normal
            // runs start the timer, refresh at once and check store updates only when
            // Config.StoreStartupUpdates allows it.
            if (smoke && !string.IsNullOrEmpty(smokePath))
            {
                // Capture waits 900 ms after showing so the scaled layout has been painted.
                var delay = new System.Windows.Forms.Timer { Interval = 900 };
                delay.Tick += delegate
                {
                    delay.Stop();
                    Directory.CreateDirectory(smokePath);
                    using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height))
                    {
                        DrawToBitmap(bitmap, ClientRectangle);
                        bitmap.Save(Path.Combine(smokePath, "native-window.png"), ImageFormat.Png);
                    }
                    // Rendered is true only when the handle exists, the form is visible and
                    // exactly 13 controls were added; BinaryHash covers the running assembly's
                    // file bytes.
                    Config.WriteJson(Path.Combine(smokePath, "gui-smoke.json"), new { Rendered = IsHandleCreated && Visible && Controls.Count == 13, Native = true, Handle = IsHandleCreated, Visible, ClientSize.Width, ClientSize.Height, Scale = scale, Language = state.Language, Controls = Controls.Count, Play = play.Bounds, Install = install.Bounds, Folder = folder.Bounds, Gameplay = 0, TransportFailures = 0, ControlsHidden = false, BinaryHash = Config.Hash(File.ReadAllBytes(Assembly.GetExecutingAssembly().Location)), GeneratedAt = DateTime.UtcNow.ToString("o") });
                    // Setting explicitExit skips the playing prompt in OnFormClosing.
                    explicitExit = true; Close();
                };
                delay.Start();
            }
            else if (!smoke) { timer.Start(); RefreshStatus(); if (Config.StoreStartupUpdates) BeginStoreUpdates(); }
        }
        /// <summary>
        /// Play text follows a priority order: restart required, then update busy, then launching,
        /// then playing. With both updateBusy and a running game it shows updatePlay.
        /// </summary>
        void UpdateLabels()
        {
            bool playing = state.GamePhase >= 0 && state.GamePhase <= 2;
            play.Text = updateRestartRequired ? Words.Get(state.Language, "updateReopen")
                : updateBusy ? Words.Get(state.Language, "updatePlay")
                : launchBusy ? Words.Get(state.Language, "starting")
                : playing ? Words.Get(state.Language, "playing") : Words.Get(state.Language, "play");
            play.Enabled = !updateBusy && !updateRestartRequired && !launchBusy && !playing;
            register.Text = Words.Get(state.Language, "register");
            install.Text = Words.Get(state.Language, "install");
            // Install and folder choice are also locked while the engine runs, so the client
            // folder cannot change under a live game.
            install.Enabled = !updateBusy && !updateRestartRequired && !launchBusy && !engine.Running;
            folder.Text = string.IsNullOrEmpty(state.Folder) ? Words.Get(state.Language, "choose") : state.Folder;
            folder.AccessibleName = Words.Get(state.Language, "folderLabel") + ": " + folder.Text;
            folder.Enabled = !updateBusy && !updateRestartRequired && !launchBusy && !engine.Running;
            website.Text = Words.Get(state.Language, "website");
            news.Text = Words.Get(state.Language, "news");
            // The game-language button is enabled only when CurrentGameLocale finds a stored
            // locale for the current folder.
            gameLanguage.Text = string.IsNullOrEmpty(CurrentGameLocale()) ? Words.Get(state.Language, "gameLanguage") : GameLanguages.Name(CurrentGameLocale());
            gameLanguage.AccessibleName = Words.Get(state.Language, "gameLanguage") + ": " + gameLanguage.Text;
            gameLanguage.Enabled = !updateBusy && !updateRestartRequired && !launchBusy && !engine.Running && !string.IsNullOrEmpty(CurrentGameLocale());
            refresh.AccessibleName = Words.Get(state.Language, "refresh"); minimize.AccessibleName = Words.Get(state.Language, "minimize"); close.AccessibleName = Words.Get(state.Language, "close");
            foreach (var b in buttons) b.Invalidate(); Invalidate();
        }

        /// <summary>
        /// Runs as async void, so any failure, including one from CreateDefault, is caught here and
        /// turned into the updateUnavailable notice unless the window is closing.
        /// </summary>
        async void BeginStoreUpdates()
        {
            try { await CheckForStoreUpdatesAsync(StoreUpdateCoordinator.CreateDefault()).ConfigureAwait(true); }
            catch
            {
                if (!IsDisposed && !Disposing && !updateClose.IsCancellationRequested)
                {
                    updateBusy = false; updateNoticeKey = "updateUnavailable"; updateFraction = -1; ApplyStoreNotice(); UpdateLabels();
                }
            }
        }

        /// <summary>
        /// A reentry guard stops overlapping checks. The lambda lets the coordinator ask whether
        /// applying an update is allowed right now: not while closing, playing or launching. An
        /// Updated outcome sets updateRestartRequired, which keeps play, install and folder
        /// disabled for the rest of the session.
        /// </summary>
        internal async Task CheckForStoreUpdatesAsync(StoreUpdateCoordinator coordinator)
        {
            if (updateBusy || updateRestartRequired || IsDisposed || Disposing) return;
            updateBusy = true; UpdateLabels();
            // Progress arriving after the check finished (updateBusy false) or during closing is
            // ignored; any stage other than Checking or Installing is shown as downloading.
            Action<StoreUpdateProgress> progressHandler = item =>
                Ui(delegate
                {
                    if (IsDisposed || Disposing || updateClose.IsCancellationRequested || !updateBusy) return;
                    updateNoticeKey = item.Stage == StoreUpdateStage.Checking ? "updateChecking" :
                        item.Stage == StoreUpdateStage.Installing ? "updateInstalling" : "updateDownloading";
                    updateFraction = item.Fraction; ApplyStoreNotice(); UpdateLabels();
                });
            coordinator.Progress += progressHandler;
            try
            {
                var outcome = await coordinator.CheckAtStartupAsync(
                    Handle, () => !IsDisposed && !Disposing && !engine.Running && !launchBusy && !updateClose.IsCancellationRequested,
                    updateClose.Token).ConfigureAwait(true);
                // The window may have closed while awaiting, so nothing is touched then.
                if (IsDisposed || Disposing || updateClose.IsCancellationRequested) return;
                updateRestartRequired = outcome == StoreUpdateOutcome.Updated;
                updateNoticeKey = outcome == StoreUpdateOutcome.Updated ? "updateUpdated" :
                    outcome == StoreUpdateOutcome.Deferred ? "updateDeferred" :
                    outcome == StoreUpdateOutcome.Canceled ? "updateCanceled" :
                    outcome == StoreUpdateOutcome.Unavailable ? "updateUnavailable" : "";
                updateFraction = -1;
                // An unrecognised outcome leaves no key, so the notice is cleared instead.
                if (string.IsNullOrEmpty(updateNoticeKey)) state.Notice = "";
                else ApplyStoreNotice();
            }
            catch (Exception)
            {
                if (!IsDisposed && !Disposing && !updateClose.IsCancellationRequested)
                {
                    updateNoticeKey = "updateUnavailable"; updateFraction = -1; ApplyStoreNotice();
                }
            }
            finally
            {
                // Unsubscribing stops the coordinator from calling back into this form after the
                // check.
                coordinator.Progress -= progressHandler;
                updateBusy = false; if (!IsDisposed && !Disposing && !updateClose.IsCancellationRequested) UpdateLabels();
            }
        }

        /// <summary>
        /// A fraction of 0.437 becomes " · 43%" via Math.Floor(43.7); a negative fraction adds
        /// nothing, and an empty key leaves the notice unchanged.
        /// </summary>
        void ApplyStoreNotice()
        {
            if (!string.IsNullOrEmpty(updateNoticeKey))
                state.Notice = Words.Get(state.Language, updateNoticeKey,
                    updateFraction < 0 ? "" : " · " + Math.Floor(updateFraction * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%");
        }
        /// <summary>
        /// If writing fails, the values stay in memory and only a settingsError notice appears.
        /// </summary>
        void Save()
        {
            preferences.Language = state.Language; preferences.Folder = state.Folder;
            try { preferences.Save(); }
            catch { state.Notice = Words.Get(state.Language, "settingsError"); Invalidate(); }
        }
        /// <summary>
        /// Re-localizes the current notice: an update notice takes priority, otherwise a started
        /// game shows keepOpen.
        /// </summary>
        void SetLanguage(string language)
        {
            state.Language = Words.Normalize(language); Save();
            if (!string.IsNullOrEmpty(updateNoticeKey)) ApplyStoreNotice();
            else if (state.GamePhase >= 0) state.Notice = Words.Get(state.Language, "keepOpen");
            UpdateLabels();
        }
        /// <summary>
        /// Cancelling leaves state.Folder unchanged, which Launch checks to abort; Validate's
        /// result, not the raw selection, is stored.
        /// </summary>
        void ChooseFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Words.Get(state.Language, "folderDialog"); dialog.ShowNewFolderButton = false;
                if (Directory.Exists(state.Folder)) dialog.SelectedPath = state.Folder;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { state.Folder = ClientPaths.Validate(dialog.SelectedPath); state.Notice = ""; Save(); UpdateLabels(); }
                catch (LauncherException e) { ShowProblem(e); }
                catch { ShowProblem(new LauncherException("folderAccess")); }
            }
        }
        /// <summary>
        /// Returns the stored locale only if it was recorded for the current folder
        /// (case-insensitively), is among the installed locales and is known; choosing another
        /// folder therefore yields an empty string.
        /// </summary>
        string CurrentGameLocale()
        {
            return String.Equals(preferences.GameLocaleFolder, state.Folder, StringComparison.OrdinalIgnoreCase) &&
                preferences.GameLocales.Contains(preferences.GameLocale) &&
                GameLanguages.Known(preferences.GameLocale)
                ? preferences.GameLocale : "";
        }
        /// <summary>
        /// One checked item per installed locale; the menu disposes itself when closed.
        /// </summary>
        void ChooseGameLanguage()
        {
            if (string.IsNullOrEmpty(CurrentGameLocale())) return;
            var menu = new ContextMenuStrip();
            foreach (var locale in preferences.GameLocales)
            {
                var selected = locale;
                var item = new ToolStripMenuItem(GameLanguages.Name(locale)) { Checked = locale == preferences.GameLocale };
                item.Click += delegate { preferences.GameLocale = selected; Save(); UpdateLabels(); };
                menu.Items.Add(item);
            }
            menu.Closed += delegate { menu.Dispose(); };
            menu.Show(gameLanguage, new Point(0, gameLanguage.Height));
        }
        /// <summary>
        /// SelectExisting switches to the folder picker whatever the dialog result was. A
        /// successful install is validated and verified before its folder and locales replace the
        /// saved ones.
        /// </summary>
        void InstallClient()
        {
            using (var dialog = new ClientDownloadWindow(state.Language, CurrentGameLocale()))
            {
                var result = dialog.ShowDialog(this);
                if (dialog.SelectExisting) { ChooseFolder(); return; }
                if (result != DialogResult.OK || dialog.InstalledResult == null) return;
                try
                {
                    string path = ClientPaths.Validate(dialog.InstalledResult.GameDirectory);
                    BuildCompatibility.VerifyClient(path);
                    state.Folder = path; preferences.GameLocaleFolder = path;
                    preferences.GameLocales = dialog.InstalledResult.SelectedLocales.ToArray();
                    preferences.GameLocale = dialog.InstalledResult.PrimaryLocale;
                    state.Notice = ""; Save(); UpdateLabels();
                }
                catch (LauncherException e) { ShowProblem(e); }
                catch { ShowProblem(new LauncherException("folderAccess")); }
            }
        }
        void ShowProblem(LauncherException e)
        {
            string text = Words.Get(state.Language, e.Code, e.Detail);
            MessageBox.Show(this, text, "CALDANO.PARTY", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// The fetching flag stops the timer and the refresh button from overlapping; the network
        /// call runs on the thread pool with the button disabled meanwhile.
        /// </summary>
        async void RefreshStatus()
        {
            if (fetching || smoke) return; fetching = true; refresh.Enabled = false;
            try
            {
                var snapshot = await Task.Run(() => Network.Fetch()).ConfigureAwait(true);
                if (!IsDisposed) { state.Realm = snapshot; Invalidate(); }
            }
            finally { fetching = false; if (!IsDisposed) refresh.Enabled = true; }
        }
        /// <summary>
        /// Any exception from the login check counts as not ready.
        /// </summary>
        static bool CheckTls() { try { return Network.CheckLogin(); } catch { return false; } }
        /// <summary>
        /// Steps run in order: validate the folder, refuse a running client, check TLS off the UI
        /// thread, back up the config, start the engine. After a successful start launchBusy stays
        /// true until the engine reports a phase.
        /// </summary>
        async void Launch()
        {
            if (updateBusy || updateRestartRequired || launchBusy || engine.Running || smoke) return;
            // With no folder the picker opens first; cancelling it aborts the launch.
            if (String.IsNullOrEmpty(state.Folder)) { ChooseFolder(); if (String.IsNullOrEmpty(state.Folder)) return; }
            updateNoticeKey = ""; updateFraction = -1; state.Notice = ""; launchBusy = true; UpdateLabels();
            try
            {
                string folderPath = ClientPaths.Validate(state.Folder);
                if (ClientPaths.IsRunning(folderPath)) throw new LauncherException("alreadyRunning");
                bool ready = await Task.Run(() => CheckTls()).ConfigureAwait(true);
                // If the window closed during the TLS check, nothing more happens; finally still
                // runs but skips UpdateLabels.
                if (IsDisposed || Disposing) return;
                state.Realm.TlsChecked = true; state.Realm.TlsReady = ready;
                if (!ready) throw new LauncherException("tlsBlocked");
                ClientPaths.BackupConfig(folderPath);
                engine.Start(folderPath, CurrentGameLocale());
                state.Notice = Words.Get(state.Language, "keyStarting");
            }
            catch (LauncherException e) { launchBusy = false; ShowProblem(e); }
            catch (UnauthorizedAccessException) { launchBusy = false; ShowProblem(new LauncherException("folderAccess")); }
            catch (Exception e) { launchBusy = false; ShowProblem(new LauncherException("launchError", e.GetType().Name)); }
            finally { if (!engine.Running) launchBusy = false; if (!IsDisposed && !Disposing) UpdateLabels(); }
        }
        /// <summary>
        /// The suffix is appended to Config.Website, for example "/#news"; on failure the base
        /// address is shown instead.
        /// </summary>
        void OpenWeb(string suffix)
        {
            try { Process.Start(new ProcessStartInfo(Config.Website + suffix) { UseShellExecute = true }); }
            catch { MessageBox.Show(this, Words.Get(state.Language, "externalError") + Config.Website, "CALDANO.PARTY"); }
        }
        NotifyIcon tray;
        /// <summary>
        /// The tray icon is created once and reused; its menu labels use the language active at
        /// creation and are not updated by SetLanguage.
        /// </summary>
        void HideInTray()
        {
            if (tray == null)
            {
                tray = new NotifyIcon { Icon = Icon, Text = "CALDANO.PARTY", Visible = true };
                var menu = new ContextMenuStrip();
                menu.Items.Add(Words.Get(state.Language, "trayOpen"), null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
                menu.Items.Add(Words.Get(state.Language, "trayExit"), null, delegate { Show(); WindowState = FormWindowState.Normal; Close(); });
                tray.ContextMenuStrip = menu;
                tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            }
            tray.Visible = true; Hide();
        }
        bool fetching, launchBusy;
        bool explicitExit;
        bool updateBusy, updateRestartRequired;
        /// <summary>
        /// Cancelled on closing; every update callback checks it before touching the form.
        /// </summary>
        readonly CancellationTokenSource updateClose = new CancellationTokenSource();
        /// <summary>
        /// A fraction of -1 means no percentage is shown.
        /// </summary>
        string updateNoticeKey = ""; double updateFraction = -1;
        /// <summary>
        /// Only a user close while the engine runs prompts: Yes hides to the tray, Cancel keeps the
        /// window, and No falls through to full shutdown.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!explicitExit && engine.Running && e.CloseReason == CloseReason.UserClosing)
            {
                var choice = MessageBox.Show(this, Words.Get(state.Language, "closePlaying"), "CALDANO.PARTY", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (choice == DialogResult.Yes) { e.Cancel = true; HideInTray(); return; }
                if (choice == DialogResult.Cancel) { e.Cancel = true; return; }
            }
            // Cancelling first lets pending update callbacks see the close before the engine and
            // timer stop.
            updateClose.Cancel();
            timer.Stop(); engine.Stop(); if (tray != null) tray.Dispose(); base.OnFormClosing(e);
        }
    }
}
