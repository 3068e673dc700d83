/*
 * Runs the launcher window, or one command-line mode chosen by the first argument, and turns the
 * result into an exit code. CheckCatalog and PreviewCatalog load the catalog and write JSON
 * proofs; PreviewCatalog also renders the download dialog to a PNG. Install loads the catalog,
 * builds a download plan from the chosen locales, and blocks on the downloader. While it runs,
 * Ctrl+C cancels the download, and Install writes a progress file beside the proof. It always
 * finishes with a success or a failure proof. The interfaces declare the seams for install
 * finalizing, ranged chunk transport and store updates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Linq;

namespace SeltaLor
{
/// <summary>
/// Fixed catalog values compiled into the launcher; Install builds the downloader's base Uri from
/// PayloadBase.
/// </summary>
static class ClientCatalogPin
{
    internal const string ManifestSha256 = "053BDC5F20255B5A8A46A99682F68B07DE81FD172F6AD10E31488E0FF54F81F8";
    internal const string PayloadBase = "https://caldano.party/api/client/blobs/";
    internal const bool DownloadsEnabled = true;
}
/// <summary>
/// Install compares these stage names as strings to notice stage changes and writes Verifying
/// changes only on the timer.
/// </summary>
enum ClientDownloadStage { Preparing, VerifyingExisting, Downloading, Verifying, Committing, Complete }
enum StoreUpdateStage { Checking, Downloading, Installing }
enum StoreUpdateOutcome { NotApplicable, UpToDate, Updated, Deferred, Canceled, Unavailable }
/// <summary>
/// Install supplies an implementation only for the "casc-v7-locales" layout and passes null for
/// every other layout.
/// </summary>
interface IClientInstallFinalizer
{
    string Layout { get; }
    IReadOnlyList<string> GeneratedPaths { get; }
    IReadOnlyList<string> ModifiedPaths { get; }
    Task FinalizeAsync(string stagingTree, ClientDownloadPlan plan, CancellationToken cancellation);
}
interface IClientChunkTransport
{
    /// <summary>
    /// Opens a read of one stored object starting at offset, with objectBytes giving that object's
    /// full size.
    /// </summary>
    Task<ClientRangeResponse> OpenAsync(Uri uri, long offset, long objectBytes,
        CancellationToken cancellation);
}
interface IStoreUpdateBackend
{
    /// <summary>
    /// Takes the owner window handle and reports through its bool whether the backend can be used.
    /// </summary>
    bool Initialize(IntPtr ownerWindow);
    Task<int> FindUpdatesAsync(CancellationToken cancellation);
    bool CanInstallSilently { get; }
    Task<StoreUpdateOutcome> InstallAsync(bool silently, CancellationToken cancellation,
        Action<StoreUpdateProgress> progress);
}
static class ClientDownloadOperations
{
/// <summary>
/// Needs no network access; Load failures propagate to Main, which prints the message and exits
/// with 1. NetworkRequests and FilesWritten are written as fixed zeros, and the launcher hash is
/// taken from the running assembly's file.
/// </summary>
internal static int CheckCatalog(string proofPath)
        {
            var manifest = ClientCatalog.Load();
            Config.WriteJson(proofPath, new
            {
                Success = true,
                manifest.ManifestSha256,
                PinnedCatalog = true,
                manifest.PackageId,
                manifest.ClientBuild,
                manifest.Layout,
                manifest.Files.Count,
                Locales = manifest.Locales.Select(l => new { l.Id, l.NativeName }).ToArray(),
                PackagedLauncherSha256 = Config.Hash(File.ReadAllBytes(
                    Assembly.GetExecutingAssembly().Location)),
                NetworkRequests = 0,
                FilesWritten = 0
            });
            return 0;
        }
        // Completes after rendering the production dialog from the verified catalog.
internal static int PreviewCatalog(string output, string language)
        {
            // Refuses any existing file or folder, so an earlier preview is never overwritten;
            // Main turns this into exit code 1.
            if (Directory.Exists(output) || File.Exists(output)) throw new IOException("preview_output_exists");
            Directory.CreateDirectory(output);
            var manifest = ClientCatalog.Load();
            using (var window = new ClientDownloadWindow(language, "", null, true))
            {
                window.Show();
                var sw = Stopwatch.StartNew();
                // No Application.Run loop exists here, so DoEvents pumps messages until the window
                // reports a locale selection, which marks the catalog as loaded, or until 10 s
                // pass; the 5 ms sleep keeps the loop from spinning.
                while (window.SelectedLocales.Length == 0 && sw.ElapsedMilliseconds < 10000)
                {
                    Application.DoEvents(); Thread.Sleep(5);
                }
                if (window.SelectedLocales.Length == 0) throw new IOException("catalog_preview_not_loaded");
                // Forces enUS and ruRU with a primary chosen from the language, so the screenshot
                // is the same on every run: "ru" gives ruRU, anything else gives enUS.
                window.PreviewSetSelected(new[] { "enUS", "ruRU" }, language == "ru" ? "ruRU" : "enUS");
                // Lets the window repaint with the forced selection before it is captured.
                Application.DoEvents();
                using (var image = new Bitmap(window.Width, window.Height))
                {
                    window.DrawToBitmap(image, new Rectangle(Point.Empty, window.Size));
                    image.Save(Path.Combine(output,
                        "client-install-" + Words.Normalize(language) + ".png"),
                        System.Drawing.Imaging.ImageFormat.Png);
                }
                Config.WriteJson(Path.Combine(output, "catalog-preview.json"), new
                {
                    Success = true,
                    Rendered = true,
                    manifest.ManifestSha256,
                    Language = Words.Normalize(language),
                    Locales = window.SelectedLocales,
                    Primary = window.PrimaryLocale,
                    WindowWidth = window.ClientSize.Width,
                    WindowHeight = window.ClientSize.Height,
                    NetworkRequests = 0,
                    FilesWritten = 0,
                    DownloadStarted = false,
                    PackagedLauncherSha256 = Config.Hash(File.ReadAllBytes(
                        Assembly.GetExecutingAssembly().Location))
                });
                // Closes the window before the using block disposes it.
                window.Close();
                return 0;
            }
        }
// Subprocess contract: parent localeList primary proofPath; exit 0 on success, 2 on failure.
internal static int Install(string parent, string localeList, string primary,
            string proofPath)
        {
            var started = DateTime.UtcNow;
            // The progress lambda captures these locals, so the catch block can report the last
            // known stage and byte counts after a failure.
            long completed = 0, total = 0, network = 0;
            string stage = "";
            try
            {
                var manifest = ClientCatalog.Load();
                // The locale list is comma separated: "enUS,ruRU" becomes two locales, and primary
                // is passed on its own.
                var plan = ClientDownloadPlan.Create(manifest, parent,
                    localeList.Split(','), primary);
                var finalizer = manifest.Layout == "casc-v7-locales"
                    ? (IClientInstallFinalizer)new CascClientInstallFinalizer() : null;
                using (var downloader = new ClientDownloader(
                    new Uri(ClientCatalogPin.PayloadBase), "CALDANO.Party.Launcher/1.0.7", finalizer, null))
                {
                    // Declared before the handler is assigned so the finally block can unsubscribe
                    // the same delegate.
                    ConsoleCancelEventHandler interruption = null;
                    using (var cancellation = new CancellationTokenSource())
                    {
                        interruption = (_, args) =>
                        {
                            // Setting Cancel keeps the process alive, so cancellation goes through
                            // the token and the catch block still writes a proof with Canceled
                            // set.
                            args.Cancel = true;
                            cancellation.Cancel();
                        };
                        Console.CancelKeyPress += interruption;
                        try
                        {
                            var progressClock = Stopwatch.StartNew();
                            // GetAwaiter().GetResult() blocks this thread and rethrows the task's
                            // own exception rather than an AggregateException, so the catch can
                            // read ClientDownloadException.Code directly.
                            var result = downloader.InstallAsync(plan, new ImmediateProgress(p =>
                        {
                            // Computed before stage is overwritten; the first report always counts
                            // as a change because stage starts as "".
                            var stageChanged = stage != p.Stage.ToString();
                            completed = p.BytesCompleted;
                            total = p.BytesTotal;
                            network = p.NetworkBytesTransferred;
                            stage = p.Stage.ToString();
                            // Progress is written every 2 s, and immediately at stage
                            // changes other than Verifying.
                            if (progressClock.ElapsedMilliseconds >= 2000 ||
                                (stageChanged && p.Stage != ClientDownloadStage.Verifying))
                            {
                                // Each write restarts the 2 s window: reports at 0.5 s, 1.2 s and
                                // 2.1 s after the last write produce one write, at 2.1 s.
                                progressClock.Restart();
                                // For a proof path "out.json", progress goes to
                                // "out.json.progress.json" and is overwritten on each write.
                                GameLanguages.WriteText(proofPath + ".progress.json",
                                    Config.Json.Serialize(new
                                    {
                                        stage, completed, total, network, updated = DateTime.UtcNow.ToString("o"),
                                        Stream = 0 }));
                            }
                        }), cancellation.Token).GetAwaiter().GetResult();
                            // NetworkBytes is the last value reported through progress, not a
                            // figure taken from the result.
                            Config.WriteJson(proofPath, new
                            {
                                Success = true, Started = started.ToString("o"),
                                Completed = DateTime.UtcNow.ToString("o"),
                                result.GameDirectory, result.ManifestSha256, result.PrimaryLocale, result.SelectedLocales,
                                NetworkBytes = network,
                                Retries = 0,
                                Canceled = false,
                                PackagedLauncherSha256 = Config.Hash(File.ReadAllBytes(
                                    Assembly.GetExecutingAssembly().Location))
                            });
                            return 0;
                        }
                        finally { Console.CancelKeyPress -= interruption; }
                    }
                }
            }
            catch (Exception exception)
            {
                // Code is filled only for ClientDownloadException and is empty for other failures;
                // Stage and the counters hold whatever the last progress report set.
                Config.WriteJson(proofPath, new
                {
                    Success = false, Failed = DateTime.UtcNow.ToString("o"),
                    exception.GetType().Name,
                    Code = exception is ClientDownloadException ? ((ClientDownloadException)exception).Code : "",
                    Stage = stage, Completed = completed, Total = total, NetworkBytes = network,
                    Retries = 0,
                    Canceled = exception is OperationCanceledException
                });
                // Exit code 2 marks a failed or canceled install for the parent process.
                return 2;
            }
        }
        /// <summary>
        /// Runs the observer on the reporting thread instead of posting it the way
        /// Progress&lt;T&gt; does, so the captured counters are already updated when each Report
        /// call returns.
        /// </summary>
        sealed class ImmediateProgress : IProgress<ClientDownloadProgress>
        {
            readonly Action<ClientDownloadProgress> observe;
            internal ImmediateProgress(Action<ClientDownloadProgress> observer) { observe = observer; }
            public void Report(ClientDownloadProgress progress) { observe(progress); }
        }
}
/// <summary>
/// Starts the launcher window, or runs one command-line mode and returns its exit code: 2 for an
/// unknown mode or a wrong argument count, 1 for an exception.
/// </summary>
static class SeltaLorLauncher
{
    /// <summary>
    /// Windows Forms windows need a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            string mode = args.Length == 0 ? "" : args[0];
            if (mode == "") { Application.Run(new LauncherWindow()); return 0; }
            // Smoke mode takes a folder plus an optional scale and language, defaulting to 0 and
            // "en"; the scale uses the invariant culture, so "1.5" parses the same on every system
            // locale, and a bad number ends in exit code 1.
            if (mode == "--smoke" && args.Length >= 2 && args.Length <= 4)
            {
                Application.Run(new LauncherWindow(true, args[1],
                    args.Length > 2 ? float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 0f,
                    args.Length > 3 ? args[3] : "en"));
                return 0;
            }
            // Each remaining mode needs an exact argument count: "--install a b c" has four
            // arguments instead of five, falls through to the usage text, and returns 2.
            if (mode == "--check-catalog" && args.Length == 2) return ClientDownloadOperations.CheckCatalog(args[1]);
            if (mode == "--preview-catalog" && args.Length == 3) return ClientDownloadOperations.PreviewCatalog(args[1], args[2]);
            if (mode == "--install" && args.Length == 5) return ClientDownloadOperations.Install(args[1], args[2], args[3], args[4]);
            if (mode == "--store-ui-tests" && args.Length == 2) return StoreUpdateUiTests.Run(args[1]);
            if (mode == "--download-ui-tests" && args.Length == 2) return ClientDownloadUiTests.Run(args[1]);
            Console.Error.WriteLine("usage: SeltaLorLauncher.exe [--smoke DIR [SCALE] [LANG] | --check-catalog PROOF | --preview-catalog DIR LANG | --install PARENT LOCALES PRIMARY PROOF | --store-ui-tests PROOF | --download-ui-tests DIR]");
            return 2;
        }
        catch (Exception error)
        {
            // Only the message is printed, with no exception type or stack trace.
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
}
