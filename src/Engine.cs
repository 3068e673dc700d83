using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SeltaLor
{
    /// <summary>
    /// Starts the game client from its folder and follows it through the phases the launcher
    /// shows: 0 preparing, 1 started and waiting for sign-in, 2 ready, 3 ended normally and 4
    /// ended in failure. Events are raised on a worker thread; every step and failure is written
    /// to Logs\launcher.log in the game folder.
    /// </summary>
    sealed class Engine
    {
        internal event Action<int> Phase;
        internal event Action<string> Error;
        readonly object gate = new object();
        volatile bool running;
        Process client;

        /// <summary>
        /// True from Start until the client has ended.
        /// </summary>
        internal bool Running { get { return running; } }

        internal void Start(string folder, string locale)
        {
            running = true;
            Task.Run(() => Run(folder, locale));
        }

        /// <summary>
        /// Ends the client this engine started, if it still runs.
        /// </summary>
        internal void Stop()
        {
            lock (gate)
            {
                try { if (client != null && !client.HasExited) client.Kill(); }
                catch (InvalidOperationException) { }
            }
        }

        void Run(string folder, string locale)
        {
            string step = "game_locale";
            int phase = 4;
            try
            {
                Raise(0);
                Log(folder, "preparing client, locale " + (string.IsNullOrEmpty(locale) ? "unchanged" : locale));
                if (!string.IsNullOrEmpty(locale)) GameLanguages.SelectEngineLocale(locale);
                step = "client_config";
                // Only the portal line is replaced; every other line of the client's
                // configuration stays as the player left it.
                string config = Path.Combine(folder, "WTF", "ForeverLauncher.wtf");
                var lines = File.Exists(config) ? File.ReadAllLines(config).Where(line =>
                    !line.TrimStart().StartsWith("SET portal ", StringComparison.OrdinalIgnoreCase)).ToList() : new System.Collections.Generic.List<string>();
                lines.Add("SET portal \"" + Config.Portal + "\"");
                GameLanguages.WriteText(config, string.Join("\n", lines) + "\n");
                Log(folder, "portal set to " + Config.Portal);
                step = "client_start";
                var process = Process.Start(new ProcessStartInfo(Path.Combine(folder, "WowB.exe"), "-config ForeverLauncher.wtf")
                { WorkingDirectory = folder, UseShellExecute = false });
                lock (gate) client = process;
                Log(folder, "client started, process " + process.Id.ToString(CultureInfo.InvariantCulture));
                Raise(1);
                step = "client_wait";
                // The client counts as ready once it waits for the player's input; one that has
                // already ended never gets there and is followed to its exit code.
                try { process.WaitForInputIdle(); }
                catch (InvalidOperationException) when (process.HasExited) { }
                if (!process.HasExited) { Raise(2); Log(folder, "client ready"); }
                process.WaitForExit();
                phase = process.ExitCode == 0 ? 3 : 4;
                Log(folder, "client ended, exit code " + process.ExitCode.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception error)
            {
                Log(folder, step + " failed: " + error.GetType().Name + ": " + error.Message);
                Action<string> handler = Error;
                if (handler != null) handler(step);
            }
            finally
            {
                lock (gate) client = null;
                running = false;
                Raise(phase);
            }
        }

        void Raise(int phase)
        {
            Action<int> handler = Phase;
            if (handler != null) handler(phase);
        }

        /// <summary>
        /// A log that can't be written never stops the client.
        /// </summary>
        static void Log(string folder, string text)
        {
            try
            {
                string path = Path.Combine(folder, "Logs", "launcher.log");
                DownloadSafety.RejectReparseParents(path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
            }
            catch { }
        }
    }

    static class BuildCompatibility
    {
        /// <summary>
        /// Only the verified client file is accepted: its SHA-256 must equal EngineSha256.
        /// </summary>
        internal static void VerifyClient(string folder)
        {
            if (!string.Equals(Config.Hash(File.ReadAllBytes(Path.Combine(folder, "WowB.exe"))), Config.EngineSha256, StringComparison.Ordinal))
                throw new LauncherException("clientIntegrity");
        }
    }
}
