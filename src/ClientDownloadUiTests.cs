/*
 * Runs an on-screen WinForms check pass over ClientDownloadWindow, once for each interface
 * language "ru", "uk" and "en", with a synthetic ten-locale manifest in place of a real catalog.
 * For each language, Case drives locale and source selection, checks the labels and the size
 * estimate, and saves screenshots. At two client sizes it hands the window to CheckGeometry, then
 * confirms that Start creates nothing and that a catalog loader which throws leaves no language to
 * choose. Require, Case and CheckGeometry all write into the same static lists. Run resets those
 * lists, demands an STA thread, and writes them out as a JSON report.
 */
namespace SeltaLor {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Drawing;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Text;
  using System.Threading;
  using System.Web.Script.Serialization;
  using System.Windows.Forms;

  static class ClientDownloadUiTests {
    /// <summary>
    /// Shared results for one Run: every check name goes into Checks, failing ones also go into
    /// Failures, and Captures and Geometry receive anonymous records that are serialized as they
    /// stand.
    /// </summary>
    static readonly List<string> Checks = new List<string>();
    static readonly List<string> Failures = new List<string>();
    static readonly List<object> Captures = new List<object>();
    static readonly List<object> Geometry = new List<object>();
    /// <summary>
    /// Parallel to NativeNames: index i in each array describes the same locale, and both Catalog
    /// and the label check in Case rely on that pairing.
    /// </summary>
    static readonly string[] LocaleIds = new string[] { "deDE", "enUS", "esES", "esMX", "frFR", "koKR", "ptBR", "ruRU", "zhCN", "zhTW" };
    static readonly string[] NativeNames = new string[] { "Deutsch", "English (US)", "Español (España)", "Español (México)", "Français", "한국어", "Português (Brasil)", "Русский", "简体中文", "繁體中文" };
    /// <summary>
    /// Counts windows shown across all cases and goes into the report.
    /// </summary>
    static int windows;

    /// <summary>
    /// Names are prefixed with the language or viewport key, so the same check is recorded
    /// separately for each run.
    /// </summary>
    static void Require(bool value, string name) {
      Checks.Add(name);
      if (!value) Failures.Add(name);
    }
    /// <summary>
    /// Depth-first and pre-order: each child is yielded before its own descendants, at any depth.
    /// </summary>
    static IEnumerable<Control> Descendants(Control parent) {
      foreach (Control child in parent.Controls) { yield return child; foreach (var grand in Descendants(child)) yield return grand; }
    }
    static void Pump() { Application.DoEvents(); Thread.Sleep(4); Application.DoEvents(); }
    /// <summary>
    /// Polls for up to about four seconds, then evaluates the condition once more, so the recorded
    /// result is the final state and not the state that ended the loop.
    /// </summary>
    static void WaitFor(Func<bool> condition, string name) {
      var sw = Stopwatch.StartNew(); while (!condition() && sw.ElapsedMilliseconds < 4000) Pump();
      Require(condition(), name);
    }
    /// <summary>
    /// Adds up Left and Top from the control upward, stopping before the ancestor's own offset. For
    /// example, a control at (5,10) inside a child placed at (20,30) of the ancestor gives (25,40).
    /// It throws if the parent chain runs out first.
    /// </summary>
    static Rectangle Relative(Control control, Control ancestor) {
      var point = Point.Empty;
      for (var cursor = control; cursor != ancestor; ) {
        point.Offset(cursor.Left, cursor.Top);
        cursor = cursor.Parent;
        if (cursor == null) throw new InvalidOperationException("not_a_descendant");
      }
      return new Rectangle(point, control.Size);
    }
    /// <summary>
    /// Builds one common file with an empty requiredForLocales list, plus one file per locale. Each
    /// file is a single chunk covering all its bytes under the same hash. The manifest is
    /// serialized and then parsed back through ParseForTests with the hash of that output, so the
    /// window receives a parsed manifest.
    /// </summary>
    static ClientManifest Catalog() {
      var common = Encoding.ASCII.GetBytes("synthetic common bytes, never an executable");
      var commonHash = DownloadSafety.Hash(common);
      // The common file doubles as the client executable, and clientExeSha256 below reuses its
      // hash.
      var files = new List<ClientManifest.FileWire> { new ClientManifest.FileWire { path = "_classic_beta_/WowB.exe", bytes = common.Length, sha256 = commonHash, requiredForLocales = new string[0], chunks = new[] { new ClientManifest.ChunkWire { offset = 0, bytes = common.Length, sha256 = commonHash } } } };
      var locales = new List<ClientManifest.LocaleWire>();
      for (var i = 0; i < LocaleIds.Length; i++) {
        locales.Add(new ClientManifest.LocaleWire { id = LocaleIds[i], nativeName = NativeNames[i], textVerified = true, speechVerified = true });
        var bytes = Encoding.UTF8.GetBytes("synthetic locale " + LocaleIds[i]); var hash = DownloadSafety.Hash(bytes);
        files.Add(new ClientManifest.FileWire { path = "Data/" + LocaleIds[i] + ".bin", bytes = bytes.Length, sha256 = hash, requiredForLocales = new[] { LocaleIds[i] }, chunks = new[] { new ClientManifest.ChunkWire { offset = 0, bytes = bytes.Length, sha256 = hash } } });
      }
      var wire = new ClientManifest.ManifestWire { schema = 1, packageId = "CALDANO-UI-Fixture", clientBuild = "1.60.1.70450", clientExePath = "_classic_beta_/WowB.exe", clientExeSha256 = commonHash, chunkSize = 64, locales = locales.ToArray(), files = files.ToArray() };
      var output = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(wire)); return ClientManifest.ParseForTests(output, DownloadSafety.Hash(output));
    }
    static void Case(string output, string language) {
      var catalog = Catalog();
      // The loader returns this same catalog instance, so the size check later reads exactly what
      // the window was given.
      using (var window = new ClientDownloadWindow(language, "", () => catalog, true)) {
        window.Show(); windows++;
        // Single throws on zero or several matches. That exception leaves Case, lands in Run's
        // catch, and skips any remaining languages.
        var choices = Descendants(window).OfType<CheckedListBox>().Single();
        var primary = Descendants(window).OfType<ComboBox>().Single(b => b.Name == "gamePrimary");
        var source = Descendants(window).OfType<ComboBox>().Single(b => b.Name == "downloadSource");
        var path = Descendants(window).OfType<TextBox>().Single();
        // Start is located by its localized caption, so it depends on DownloadWords for this
        // language.
        var start = Descendants(window).OfType<Button>().Single(b => b.Text == DownloadWords.Get(language, "start"));
        // The list may fill after Show returns, so this waits instead of reading it once.
        WaitFor(() => choices.Items.Count == 10, language + ": synthetic catalog loaded");
        Require(choices.Items.Count == 10, language + ": exactly ten game locales");
        // Index 0 is automatic and maps to an empty SelectedSourceId; indexes 1 and 2 are checked
        // below as "mirror" and "primary".
        Require(source.Items.Count == 3 && source.DropDownStyle == ComboBoxStyle.DropDownList && source.SelectedIndex == 0 && window.SelectedSourceId == "", language + ": only three fixed source choices with automatic default");
        source.SelectedIndex = 1; Require(window.SelectedSourceId == "mirror", language + ": explicit mirror selected");
        source.SelectedIndex = 2; Require(window.SelectedSourceId == "primary", language + ": explicit primary selected");
        source.SelectedIndex = 0;
        Require(Descendants(window).OfType<Button>().Where(b => b.Text == DownloadWords.Get(language, "open_log") || b.Text == DownloadWords.Get(language, "copy_diagnostic")).All(b => !b.Enabled), language + ": preview never opens logs or clipboard");
        // Assumes the list keeps the LocaleIds order, since item i is compared with entry i of
        // both arrays.
        for (var i = 0; i < choices.Items.Count; i++) Require(choices.Items[i].ToString().Contains(NativeNames[i]) && choices.Items[i].ToString().Contains(LocaleIds[i]), language + ": native game locale label " + LocaleIds[i]);
        Require(window.SelectedLocales.Length == 1 && window.SelectedLocales.Contains(window.PrimaryLocale), language + ": default primary belongs to selected locale");
        window.PreviewSetSelected(new[] { "enUS" }, "enUS"); Pump();
        Require(window.SelectedLocales.SequenceEqual(new[] { "enUS" }) && window.PrimaryLocale == "enUS" && primary.Items.Count == 1 && start.Enabled, language + ": single-language installation can start");
        window.PreviewSetSelected(new[] { "enUS", "ruRU" }, "ruRU"); Pump();
        Require(window.SelectedLocales.OrderBy(x => x).SequenceEqual(new[] { "enUS", "ruRU" }) && window.PrimaryLocale == "ruRU" && primary.Items.Count == 2, language + ": two languages retain chosen primary");
        // Expected size is the common file plus the enUS and ruRU files, each counted once: 43 +
        // 21 + 21 = 85 bytes. The same value fills both size placeholders.
        var common = catalog.Files.Where(f => f.RequiredForLocales.Count == 0 || f.RequiredForLocales.Any(id => id == "enUS" || id == "ruRU")).Sum(f => f.Bytes);
        var expected = DownloadWords.Get(language, "size", DownloadWords.Size(common), DownloadWords.Size(common));
        Require(Descendants(window).OfType<Label>().Any(l => l.Text == expected), language + ": common payload counted once in UI estimate");
        // A plain path under the system drive root, so the path box holds a realistic value during
        // the geometry checks and screenshots.
        path.Text = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Games");
        // The second viewport is smaller in both dimensions, which is where the vertical scroll
        // path in CheckGeometry is expected to run.
        foreach (var viewport in new[] { new Size(760, 704), new Size(660, 650) }) {
          window.ClientSize = viewport; Pump();
          Require(window.ClientSize == viewport, language + ": actual client size " + viewport.Width + "x" + viewport.Height);
          CheckGeometry(window, language, viewport);
          var file = Path.Combine(output, "client-download-" + language + "-" + viewport.Width + "x" + viewport.Height + ".png");
          // Captures the whole outer window, frame included, at its outer size.
          using (var bmp = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(bmp, new Rectangle(Point.Empty, window.Size)); bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png); }
          Captures.Add(new { language, clientWidth = window.ClientSize.Width, clientHeight = window.ClientSize.Height, outerWidth = window.Width, outerHeight = window.Height, real = true, name = Path.GetFileName(file), sha256 = DownloadSafety.Hash(File.ReadAllBytes(file)) });
        }
        // Clearing every locale must also empty the primary list and disable Start.
        window.PreviewSetSelected(new string[0], "");
        Pump();
        Require(window.SelectedLocales.Length == 0 && window.PrimaryLocale == "" && primary.Items.Count == 0 && !start.Enabled, language + ": no checked language disables Start");
        // The primary passed in is not among the selected locales; the check only requires that
        // the window ends with a primary that is selected.
        window.PreviewSetSelected(new[] { "enUS", "ruRU" }, "deDE");
        Pump();
        Require(window.SelectedLocales.Contains(window.PrimaryLocale), language + ": primary cannot name an unselected language");
        // Target sits inside the fresh output directory, so any directory Start creates would show
        // up through Directory.Exists.
        var target = Path.Combine(output, "preview-must-not-install-" + language); path.Text = target; start.PerformClick(); Pump();
        Require(!Directory.Exists(target) && window.InstalledResult == null && !window.SelectExisting && window.Visible, language + ": preview Start cannot call installer or create target directory");
        window.Close(); Pump();
      }
      // Loader throws on every call; the wait keys on the checklist becoming disabled.
      using (var missing = new ClientDownloadWindow(language, "", () => { throw new IOException("synthetic unpublished catalog"); }, true)) {
        missing.Show(); windows++;
        var choices = Descendants(missing).OfType<CheckedListBox>().Single();
        var start = Descendants(missing).OfType<Button>().Single(b => b.Text == DownloadWords.Get(language, "start"));
        WaitFor(() => !choices.Enabled, language + ": unpublished catalog handled");
        Require(choices.Items.Count == 0 && !start.Enabled && missing.SelectedLocales.Length == 0, language + ": unavailable catalog exposes no invented downloadable language");
        missing.Close(); Pump();
      }
    }
    /// <summary>
    /// Expects exactly one AutoScroll panel holding one TableLayoutPanel, and one FlowLayoutPanel
    /// of actions placed directly on the form.
    /// </summary>
    static void CheckGeometry(ClientDownloadWindow form, string language, Size viewport) {
      var key = language + "/" + viewport.Width + "x" + viewport.Height;
      var panel = form.Controls.OfType<Panel>().Single(p => p.AutoScroll);
      var content = panel.Controls.OfType<TableLayoutPanel>().Single();
      var actions = form.Controls.OfType<FlowLayoutPanel>().Single();
      var locales = Descendants(content).OfType<CheckedListBox>().Single();
      var pathBox = Descendants(content).OfType<TextBox>().Single();
      var primary = Descendants(content).OfType<ComboBox>().Single(b => b.Name == "gamePrimary");
      Require(form.IsHandleCreated && form.Visible, key + ": native visible window");
      Require(panel.AutoScroll && !panel.HorizontalScroll.Visible, key + ": vertical-only content fallback");
      // "Initially" means at the current scroll position, before the scroll test below.
      Require(panel.ClientRectangle.Contains(Relative(locales, panel)), key + ": game language checklist initially fully visible");
      Require(panel.ClientRectangle.Contains(Relative(pathBox, panel)), key + ": installation path initially fully visible");
      Require(panel.ClientRectangle.Contains(Relative(primary, panel)), key + ": primary language initially visible");
      foreach (var item in locales.Items) {
        // A fixed 28-pixel margin is added to the measured text width, and the sum must fit the
        // list's client width.
        var text = item.ToString(); var width = TextRenderer.MeasureText(text, locales.Font).Width + 28;
        Require(width <= locales.ClientSize.Width, key + ": locale text fits without horizontal clipping: " + text);
      }
      foreach (var control in Descendants(content)) {
        // Empty labels are skipped for width, but the wrap check below still visits them.
        if (control is Label && String.IsNullOrEmpty(control.Text)) continue;
        var bounds = Relative(control, content);
        // Only horizontal bounds are tested; vertical overflow is left to the panel's scrolling.
        Require(control.Width > 0 && control.Height > 0 && bounds.Left >= 0 && bounds.Right <= content.ClientSize.Width, key + ": content width fits " + control.GetType().Name);
      }
      foreach (var label in Descendants(content).OfType<Label>()) {
        // The preferred height at the label's current width is compared, with one pixel of
        // tolerance.
        var preferred = label.GetPreferredSize(new Size(label.Width, 0));
        Require(label.Height + 1 >= preferred.Height, key + ": label wraps without clipping " + label.Text.Substring(0, Math.Min(24, label.Text.Length)));
      }
      // actions is a direct child of the form, so its Bounds are already in form coordinates.
      Require(form.ClientRectangle.Contains(actions.Bounds), key + ": fixed action area fits window");
      foreach (var button in actions.Controls.OfType<Button>()) {
        Require(form.ClientRectangle.Contains(Relative(button, form)), key + ": action visible " + button.Text);
        Require(button.Width >= button.GetPreferredSize(Size.Empty).Width && button.Height >= button.GetPreferredSize(Size.Empty).Height, key + ": action text fits " + button.Text);
      }
      // Scrolls to the bottom with a request at the display height, reads the progress bar's
      // position relative to the panel, then returns to the top so the next viewport starts
      // unscrolled.
      if (panel.VerticalScroll.Visible) {
        panel.AutoScrollPosition = new Point(0, panel.DisplayRectangle.Height); Pump();
        var progress = Descendants(content).OfType<ProgressBar>().Single(); var bounds = Relative(progress, panel);
        Geometry.Add(new { key, panel = panel.ClientSize, content = content.Size, display = panel.DisplayRectangle, scroll = panel.AutoScrollPosition, progress = bounds });
        Require(panel.ClientRectangle.Contains(bounds), key + ": download progress reachable using vertical scroll");
        Require(actions.Controls.OfType<Button>().All(b => form.ClientRectangle.Contains(Relative(b, form))), key + ": actions stay visible while content scrolls");
        panel.AutoScrollPosition = Point.Empty; Pump();
      }
    }
    internal static int Run(string outputDirectory) {
      var output = Path.GetFullPath(outputDirectory);
      // The output location must not exist, so every report comes from a freshly created
      // directory.
      if (Directory.Exists(output) || File.Exists(output)) throw new IOException("refuse_to_overwrite_client_download_ui_evidence");
      Directory.CreateDirectory(output); Checks.Clear(); Failures.Clear(); Captures.Clear(); Geometry.Clear(); windows = 0;
      var begin = DateTime.UtcNow;
      try {
        // Inside the try block, so a wrong apartment state becomes a recorded failure rather than
        // an escaping exception.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) throw new InvalidOperationException("download_ui_tests_require_sta");
        foreach (var language in new[] { "ru", "uk", "en" }) Case(output, language);
      } catch (Exception ex) { Failures.Add("harness_exception: " + ex.GetType().Name + ": " + ex.Message); }
      // The download, installed, requests, live and processes counters are constant zeros. harness
      // is the hash of the running assembly file.
      var report = new { ok = Failures.Count == 0, beganUtc = begin.ToString("o"), finishedUtc = DateTime.UtcNow.ToString("o"), checkCount = Checks.Count, checks = Checks, failures = Failures, visible = true, windows, captures = Captures, geometry = Geometry, evidence = "synthetic ten-locale fixture; not evidence of available real game assets", download = 0, installed = 0, requests = 0, live = false, processes = 0, harness = DownloadSafety.Hash(File.ReadAllBytes(Assembly.GetExecutingAssembly().Location)) };
      // Output is capped at 1 << 20 = 1,048,576 characters. Serialization runs outside the try
      // block, so an exception here escapes Run.
      var json = new JavaScriptSerializer { MaxJsonLength = 1 << 20 }.Serialize(report);
      // Written as UTF-8 without a byte order mark.
      File.WriteAllText(Path.Combine(output, "client-download-ui-tests.json"), json, new UTF8Encoding(false));
      return Failures.Count == 0 ? 0 : 1;
    }
  }
}
