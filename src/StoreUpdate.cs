/*
 * Runs a one-time runtime update check at startup and proves its UI behaviour with fakes.
 * StoreUpdateCoordinator caches a single run behind a lock. It initializes the backend, races the
 * update query against a timeout, asks the caller again before installing, and then awaits
 * installation with no time limit. Installer progress reaches the Progress event only while a run
 * is active and not canceled, and every exception is mapped to an outcome. StoreUpdateUiTests
 * drive LauncherWindow with a FakeBackend whose pending tasks keep the query and install open,
 * record named checks, and write a JSON proof file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeltaLor
{
    /// <summary>One immutable visible status for the WinUI runtime installer.</summary>
    internal sealed class StoreUpdateProgress
    {
        internal readonly StoreUpdateStage Stage;
        /// <summary>
        /// Always either -1.0 or a value in [0, 1]: 0.62 is kept, 1.7 becomes 1.0, and -0.3 becomes
        /// -1.0.
        /// </summary>
        internal readonly double Fraction;
        internal StoreUpdateProgress(StoreUpdateStage stage, double fraction = -1.0)
        {
            Stage = stage;
            // NaN, infinity and negative values all mean "no known fraction".
            Fraction = double.IsNaN(fraction) || double.IsInfinity(fraction)
                || fraction < 0.0 ? -1.0 : Math.Min(1.0, fraction);
        }
    }

    /// <summary>Startup-only runtime-update owner, independent of WinForms.</summary>
    internal sealed class StoreUpdateCoordinator
    {
        private readonly IStoreUpdateBackend backend;
        private readonly TimeSpan checkTimeout;
        /// <summary>
        /// Guards startupTask so concurrent callers cannot start two runs.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Set once; later calls get this task, and their own window, predicate and token are
        /// ignored.
        /// </summary>
        private Task<StoreUpdateOutcome> startupTask;
        /// <summary>
        /// Set true only after the backend initializes and cleared in the finally block, so Report
        /// drops updates outside a live run.
        /// </summary>
        private volatile bool progressActive;
        /// <summary>
        /// Raised on whatever thread invokes the report delegate, including backend callbacks.
        /// </summary>
        internal event Action<StoreUpdateProgress> Progress;

        /// <summary>
        /// The timeout must lie in (0, 1 minute]; zero or two minutes throws.
        /// </summary>
        internal StoreUpdateCoordinator(IStoreUpdateBackend backend, TimeSpan checkTimeout)
        {
            if (backend == null) throw new ArgumentNullException("backend");
            if (checkTimeout <= TimeSpan.Zero || checkTimeout > TimeSpan.FromMinutes(1))
                throw new ArgumentOutOfRangeException("checkTimeout");
            this.backend = backend;
            this.checkTimeout = checkTimeout;
        }

        /// <summary>
        /// Initialize always returns false on this backend, so a default coordinator finishes as
        /// NotApplicable without querying.
        /// </summary>
        internal static StoreUpdateCoordinator CreateDefault()
        {
            return new StoreUpdateCoordinator(new NoStoreUpdateBackend(),
                TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// The first call's arguments decide the single run; every caller awaits that same task.
        /// </summary>
        internal Task<StoreUpdateOutcome> CheckAtStartupAsync(IntPtr ownerWindow,
            Func<bool> canInstall, CancellationToken cancellation)
        {
            if (canInstall == null) throw new ArgumentNullException("canInstall");
            lock (gate)
            {
                // RunAsync executes synchronously up to its first pending await while the lock is
                // held, so backend.Initialize runs on the calling thread.
                if (startupTask == null) startupTask = RunAsync(ownerWindow, canInstall, cancellation);
                return startupTask;
            }
        }

        private async Task<StoreUpdateOutcome> RunAsync(IntPtr ownerWindow,
            Func<bool> canInstall, CancellationToken cancellation)
        {
            // The delegate handed to the backend carries the caller's token, so installer progress
            // stops once cancellation is requested.
            Action<StoreUpdateProgress> report = delegate(StoreUpdateProgress update)
            {
                Report(update, cancellation);
            };
            try
            {
                cancellation.ThrowIfCancellationRequested();
                // A zero handle defers the check without touching the backend.
                if (ownerWindow == IntPtr.Zero) return StoreUpdateOutcome.Deferred;
                // Returning here leaves progressActive false, so no Checking status is ever shown.
                if (!backend.Initialize(ownerWindow)) return StoreUpdateOutcome.NotApplicable;
                progressActive = true;
                Report(new StoreUpdateProgress(StoreUpdateStage.Checking), cancellation);
                int matches;
                // The linked source lets a timeout cancel only the query, not the caller's token.
                using (var query = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    Task<int> find = backend.FindUpdatesAsync(query.Token);
                    // The delay shares the caller's token, so cancellation ends the wait at once
                    // and is turned into Canceled just below.
                    Task timer = Task.Delay(checkTimeout, cancellation);
                    Task first = await Task.WhenAny(find, timer);
                    // Either the timer won or cancellation ended it first.
                    if (!ReferenceEquals(first, find))
                    {
                        query.Cancel();
                        // The abandoned query may still fault later, so its exception is observed
                        // rather than left unobserved.
                        ObserveLateFault(find);
                        cancellation.ThrowIfCancellationRequested();
                        // A plain timeout, for example past 80 ms in the tests, is reported as
                        // Unavailable.
                        return StoreUpdateOutcome.Unavailable;
                    }
                    // Awaiting rethrows the query's fault or cancellation into the catch blocks
                    // below.
                    matches = await find;
                }
                cancellation.ThrowIfCancellationRequested();
                // The match count decides the outcome: 0 means up to date, a negative count means
                // unavailable, and a positive count proceeds.
                if (matches == 0) return StoreUpdateOutcome.UpToDate;
                if (matches < 0) return StoreUpdateOutcome.Unavailable;
                if (!canInstall()) return StoreUpdateOutcome.Deferred;
                bool silently = backend.CanInstallSilently;
                cancellation.ThrowIfCancellationRequested();
                // The predicate is asked again after the silent flag is read and cancellation is
                // rechecked, and a false answer at either point defers.
                if (!canInstall()) return StoreUpdateOutcome.Deferred;
                // Deployment is intentionally unbounded; no second timer reports a
                // later WinUI blip as a check failure after the package may already
                // be replacing files.
                return await backend.InstallAsync(silently, cancellation, report);
            }
            catch (OperationCanceledException)
            {
                // This covers caller cancellation and any query or install task that ends
                // canceled.
                return StoreUpdateOutcome.Canceled;
            }
            catch (Exception)
            {
                // Any other failure becomes Unavailable, including one from Initialize, the
                // predicate or the backend tasks.
                return StoreUpdateOutcome.Unavailable;
            }
            finally
            {
                // Clearing the flag here makes late installer callbacks no-ops.
                progressActive = false;
            }
        }

        /// <summary>
        /// Copies the event to a local so that an unsubscribe between the null test and the call
        /// cannot fail it, and swallows subscriber exceptions so a handler cannot change the
        /// outcome.
        /// </summary>
        private void Report(StoreUpdateProgress update, CancellationToken cancellation)
        {
            if (!progressActive || cancellation.IsCancellationRequested) return;
            Action<StoreUpdateProgress> progress = Progress;
            if (progress != null)
            {
                try { progress(update); } catch { }
            }
        }

        /// <summary>
        /// The continuation runs only on fault and reads Exception, which marks it observed.
        /// </summary>
        private static void ObserveLateFault(Task query)
        {
            query.ContinueWith(delegate(Task failed)
            {
                GC.KeepAlive(failed.Exception);
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Reports that no update provider applies, so the coordinator never calls the query or install
    /// members.
    /// </summary>
    internal sealed class NoStoreUpdateBackend : IStoreUpdateBackend
    {
        public bool Initialize(IntPtr ownerWindow) { return false; }
        public Task<int> FindUpdatesAsync(CancellationToken cancellation)
        {
            return Task.FromResult(0);
        }
        public bool CanInstallSilently { get { return false; } }
        public Task<StoreUpdateOutcome> InstallAsync(bool silently,
            CancellationToken cancellation, Action<StoreUpdateProgress> progress)
        {
            return Task.FromResult(StoreUpdateOutcome.NotApplicable);
        }
    }

    /// <summary>STA proof for modal locking, capture, and nonblocking installation.</summary>
    internal static class StoreUpdateUiTests
    {
        /// <summary>
        /// These static lists accumulate across the whole run and are reset at the start of Run.
        /// </summary>
        private static readonly List<string> Checks = new List<string>();
        private static readonly List<string> Failures = new List<string>();
        private static readonly List<object> Captures = new List<object>();
        private static int windowsShown;

        /// <summary>
        /// Every check is recorded by name, and a false condition also adds the name to Failures.
        /// </summary>
        private static void Require(bool condition, string name)
        {
            Checks.Add(name);
            if (!condition) Failures.Add(name);
        }
        /// <summary>
        /// Processes pending window messages so continuations posted to the UI thread can run; the
        /// short sleep avoids a hot spin.
        /// </summary>
        private static void PumpOnce()
        {
            Application.DoEvents();
            Thread.Sleep(3);
        }
        private static void PumpFor(int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds) PumpOnce();
        }
        /// <summary>
        /// Pumps for up to 2500 ms; once the task is complete, GetResult rethrows any fault into
        /// Run's catch.
        /// </summary>
        private static void Complete(Task operation, string name)
        {
            var clock = Stopwatch.StartNew();
            while (!operation.IsCompleted && clock.ElapsedMilliseconds < 2500) PumpOnce();
            Require(operation.IsCompleted, name + ": finishes");
            if (operation.IsCompleted) operation.GetAwaiter().GetResult();
        }
        /// <summary>
        /// Single throws unless exactly one button has the variant.
        /// </summary>
        private static BrandedButton Button(LauncherWindow form, string variant)
        {
            return form.Controls.OfType<BrandedButton>().Single(b => b.Variant == variant);
        }
        private static bool GameControlsEnabled(LauncherWindow form)
        {
            // All three buttons must be enabled; a mixed state fails both this and
            // GameControlsDisabled.
            return Button(form, "primary").Enabled && Button(form, "folder").Enabled
                && Button(form, "install").Enabled;
        }
        private static bool GameControlsDisabled(LauncherWindow form)
        {
            return !Button(form, "primary").Enabled && !Button(form, "folder").Enabled
                && !Button(form, "install").Enabled;
        }
        /// <summary>
        /// Shows a window, counts it and pumps once, then requires it to be visible with game
        /// controls enabled before any check starts.
        /// </summary>
        private static LauncherWindow Window(string language)
        {
            var form = new LauncherWindow(true, "", 1f, language);
            form.Show();
            ++windowsShown;
            PumpOnce();
            Require(form.IsHandleCreated && form.Visible,
                "native smoke window shown: " + language);
            Require(GameControlsEnabled(form),
                "smoke startup leaves game controls enabled: " + language);
            return form;
        }
        /// <summary>
        /// The 80 ms timeout is short enough that PumpFor(110) runs past it.
        /// </summary>
        private static StoreUpdateCoordinator Coordinator(FakeBackend backend)
        {
            return new StoreUpdateCoordinator(backend, TimeSpan.FromMilliseconds(80));
        }

        /// <summary>
        /// Walks one window through a held query, a held install, a progress capture and an Updated
        /// result, checking at each step that game controls stay locked.
        /// </summary>
        private static void PendingAndRestart(string language, string outputDirectory)
        {
            using (var form = Window(language))
            {
                var backend = new FakeBackend { HoldQuery = true, HoldInstall = true };
                Task operation = form.CheckForStoreUpdatesAsync(Coordinator(backend));
                Require(GameControlsDisabled(form),
                    "query immediately disables play/folder/install: " + language);
                Require(backend.Queries == 1 && backend.Installations == 0,
                    "query begins before any installation: " + language);
                // A second check on the same window with a fresh backend must finish without
                // initializing that backend.
                var duplicate = new FakeBackend();
                Complete(form.CheckForStoreUpdatesAsync(Coordinator(duplicate)),
                    "duplicate UI startup: " + language);
                Require(duplicate.Initializations == 0,
                    "duplicate UI startup cannot initialize another provider: " + language);

                // One match lets the coordinator move to installation; a single pump suffices
                // because the fake starts installing synchronously.
                backend.QueryCompletion.SetResult(1);
                PumpOnce();
                Require(backend.Installations == 1 && !operation.IsCompleted
                    && GameControlsDisabled(form),
                    "pending install keeps game controls disabled: " + language);
                // Waiting past the check timeout must not end a pending installation.
                PumpFor(110);
                Require(!operation.IsCompleted && GameControlsDisabled(form),
                    "install has no enumeration timeout escape: " + language);

                // Reporter is the coordinator's wrapped delegate, so 0.62 reaches the window
                // through the live Progress path.
                backend.Reporter(new StoreUpdateProgress(StoreUpdateStage.Downloading, 0.62));
                PumpOnce();
                string captured = Path.Combine(outputDirectory,
                    "store-update-" + language + "-progress.png");
                // An existing screenshot is never overwritten.
                if (File.Exists(captured)) {
                    throw new IOException("refuse_to_overwrite_store_ui_capture");
                }
                // Renders the client area to a PNG beside the proof; its name and hash are
                // recorded below.
                using (var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                {
                    form.DrawToBitmap(bitmap, form.ClientRectangle);
                    bitmap.Save(captured, System.Drawing.Imaging.ImageFormat.Png);
                }
                Captures.Add(new { language, file = Path.GetFileName(captured),
                    status = "mock Store download at 62 percent", form.ClientSize.Width,
                    form.ClientSize.Height, hash = Config.Hash(File.ReadAllBytes(captured)) });
                backend.Reporter(new StoreUpdateProgress(StoreUpdateStage.Installing));
                PumpOnce();
                Require(GameControlsDisabled(form),
                    "deployment progress cannot release play: " + language);
                // Completing the install as Updated must leave controls locked, and a later check
                // must not unlock them.
                backend.InstallCompletion.SetResult(StoreUpdateOutcome.Updated);
                Complete(operation, "update completed: " + language);
                Require(GameControlsDisabled(form),
                    "updated old process stays locked until reopen: " + language);
                Complete(form.CheckForStoreUpdatesAsync(Coordinator(duplicate)),
                    "updated UI retry: " + language);
                Require(duplicate.Initializations == 0 && GameControlsDisabled(form),
                    "updated latch cannot be cleared by another check: " + language);
                // The fake stores the thread that ran Initialize, and it must match this STA
                // thread.
                Require(backend.OwnerThread == Thread.CurrentThread.ManagedThreadId,
                    "provider initialized on UI thread: " + language);
                form.Close();
                PumpOnce();
            }
        }

        /// <summary>
        /// For each non-Updated outcome the install is held and then completed with that value;
        /// Available stays 1, so the install is reached.
        /// </summary>
        private static void TerminalOutcomes()
        {
            foreach (StoreUpdateOutcome outcome in new[] { StoreUpdateOutcome.Unavailable,
                StoreUpdateOutcome.Canceled, StoreUpdateOutcome.Deferred,
                StoreUpdateOutcome.UpToDate })
            {
                using (var form = Window("en"))
                {
                    var backend = new FakeBackend { HoldInstall = true, Outcome = outcome };
                    Task operation = form.CheckForStoreUpdatesAsync(Coordinator(backend));
                    Require(GameControlsDisabled(form),
                        "terminal case begins gated: " + outcome);
                    backend.InstallCompletion.SetResult(outcome);
                    Complete(operation, "terminal result: " + outcome);
                    Require(GameControlsEnabled(form),
                        "non-updated result releases game controls: " + outcome);
                    form.Close();
                    PumpOnce();
                }
            }
            using (var form = Window("en"))
            {
                // Zero matches take the UpToDate path, so no install may start.
                var backend = new FakeBackend { Available = 0 };
                Task operation = form.CheckForStoreUpdatesAsync(Coordinator(backend));
                Complete(operation, "no update available");
                Require(backend.Queries == 1 && backend.Installations == 0
                    && GameControlsEnabled(form),
                    "up-to-date query releases game controls without installation");
                form.Close();
                PumpOnce();
            }
            using (var form = Window("en"))
            {
                // Initialize returns false, so neither query nor install may happen and the
                // controls are released.
                var backend = new FakeBackend { Applicable = false };
                Task operation = form.CheckForStoreUpdatesAsync(Coordinator(backend));
                Complete(operation, "not applicable");
                Require(backend.Queries == 0 && backend.Installations == 0
                    && GameControlsEnabled(form),
                    "unpackaged result does not query/install or lock game controls");
                form.Close();
                PumpOnce();
            }
        }

        /// <summary>
        /// The fake ignores cancellation here, so the run must still finish on close; completing
        /// the query afterwards must not start an install.
        /// </summary>
        private static void CloseDuringQuery()
        {
            using (var form = Window("ru"))
            {
                var backend = new FakeBackend { HoldQuery = true,
                    IgnoreQueryCancellation = true };
                Task operation = form.CheckForStoreUpdatesAsync(Coordinator(backend));
                Require(GameControlsDisabled(form), "close/query starts gated");
                form.Close();
                Complete(operation, "close during query");
                Require(form.IsDisposed && backend.QueryCancellation.IsCancellationRequested,
                    "closing cancels query and disposes window");
                backend.QueryCompletion.TrySetResult(1);
                PumpFor(20);
                Require(backend.Installations == 0 && form.IsDisposed && !form.Visible,
                    "late query cannot install or resurrect closed window");
            }
        }

        /// <summary>
        /// Progress fired after close must be dropped, with no second install and no reshown
        /// window.
        /// </summary>
        private static void CloseDuringInstall()
        {
            using (var form = Window("uk"))
            {
                var backend = new FakeBackend { HoldInstall = true };
                Task operation = form.CheckForStoreUpdatesAsync(Coordinator(backend));
                Require(backend.Installations == 1 && GameControlsDisabled(form),
                    "close/install starts gated");
                form.Close();
                Complete(operation, "close during install");
                Require(form.IsDisposed && backend.InstallCancellation.IsCancellationRequested,
                    "closing cancels pending installer and disposes window");
                backend.Reporter(new StoreUpdateProgress(StoreUpdateStage.Installing));
                PumpFor(20);
                Require(form.IsDisposed && !form.Visible && backend.Installations == 1,
                    "late install progress cannot reopen window or start another operation");
            }
        }

        /// <summary>
        /// Returns 0 when every check passed and 1 otherwise.
        /// </summary>
        internal static int Run(string proofPath)
        {
            Checks.Clear();
            Failures.Clear();
            Captures.Clear();
            windowsShown = 0;
            string proof = Path.GetFullPath(proofPath);
            // An existing proof is never overwritten; fail before running
            // UI tests so no stale pass can survive.
            if (File.Exists(proof)) {
                throw new IOException("refuse_to_overwrite_store_ui_evidence");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(proof));
            DateTime started = DateTime.UtcNow;
            try
            {
                // The WinForms windows and message pumping below require an STA thread.
                if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                    throw new InvalidOperationException("store_ui_tests_require_sta");
                foreach (string language in new[] { "ru", "uk", "en" })
                    PendingAndRestart(language, Path.GetDirectoryName(proof));
                TerminalOutcomes();
                CloseDuringQuery();
                CloseDuringInstall();
            }
            catch (Exception error)
            {
                // A harness exception counts as a failure, so the proof is still written with
                // passed false.
                Failures.Add("harness_exception: " + error.GetType().Name + ": " + error.Message);
            }
            // Partial forensic evidence is written even when a control fails.
            Config.WriteJson(proof, new {
                passed = Failures.Count == 0, startedUtc = started.ToString("o"),
                finishedUtc = DateTime.UtcNow.ToString("o"), checkCount = Checks.Count,
                checks = Checks, failures = Failures,
                initialGameControlsEnabled = true,
                windowsShown,
                realInstallerProof = "in-memory fake only",
                promptLaunched = false, localizedRenders = Captures,
                processes = 0, services = 0, taskObjects = 0,
                repositoryMarkers = 0,
                seedTransformation = false,
                ownerMounts = 0,
                codeHash = Config.Hash(File.ReadAllBytes(
                    Assembly.GetExecutingAssembly().Location))
            });
            return Failures.Count == 0 ? 0 : 1;
        }

        /// <summary>
        /// Test backend whose counters record calls and whose completion sources keep the query or
        /// install pending until a test resolves them.
        /// </summary>
        private sealed class FakeBackend : IStoreUpdateBackend
        {
            /// <summary>
            /// Defaults describe an applicable, silently installable runtime with one available
            /// update.
            /// </summary>
            internal bool HoldQuery, HoldInstall, Applicable = true, Silent = true,
                IgnoreQueryCancellation;
            internal int Available = 1, Initializations, Queries, Installations;
            internal StoreUpdateOutcome Outcome = StoreUpdateOutcome.Updated;
            /// <summary>
            /// Each completion source can be resolved only once per backend instance.
            /// </summary>
            internal readonly TaskCompletionSource<int> QueryCompletion =
                new TaskCompletionSource<int>();
            internal readonly TaskCompletionSource<StoreUpdateOutcome> InstallCompletion =
                new TaskCompletionSource<StoreUpdateOutcome>();
            internal CancellationToken QueryCancellation, InstallCancellation;
            internal Action<StoreUpdateProgress> Reporter;
            internal int OwnerThread;
            public bool Initialize(IntPtr ownerWindow)
            {
                ++Initializations;
                OwnerThread = Thread.CurrentThread.ManagedThreadId;
                return Applicable && ownerWindow != IntPtr.Zero;
            }
            public Task<int> FindUpdatesAsync(CancellationToken cancellation)
            {
                ++Queries;
                QueryCancellation = cancellation;
                // Without HoldQuery the count is returned at once.
                if (!HoldQuery) return Task.FromResult<int>(Available);
                // Cancelling the token cancels the held query, unless the test opts out to
                // simulate a provider that ignores cancellation.
                if (!IgnoreQueryCancellation) cancellation.Register(delegate
                {
                    QueryCompletion.TrySetCanceled();
                });
                return QueryCompletion.Task;
            }
            public bool CanInstallSilently { get { return Silent; } }
            public Task<StoreUpdateOutcome> InstallAsync(bool silently,
                CancellationToken cancellation, Action<StoreUpdateProgress> progress)
            {
                ++Installations;
                InstallCancellation = cancellation;
                Reporter = progress;
                // This first 25 percent report is raised synchronously while the coordinator's run
                // is active.
                progress(new StoreUpdateProgress(StoreUpdateStage.Downloading, 0.25));
                // Without HoldInstall the configured outcome is returned at once.
                if (!HoldInstall) return Task.FromResult(Outcome);
                // Cancellation cancels the held install, which the coordinator turns into
                // Canceled.
                cancellation.Register(delegate
                {
                    InstallCompletion.TrySetCanceled();
                });
                return InstallCompletion.Task;
            }
        }
    }
}
