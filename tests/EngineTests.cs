/*
 * Drives Engine on a fresh game folder whose client executable is a shell script, collecting each
 * Phase value in a blocking queue and each Error code in a concurrent queue. A run reports phases
 * 0, 1, 2 and 3 when the client ends normally. It ends in 4 when the client cannot start, exits
 * with a failure code or is stopped. The tests need /bin/sh and chmod.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SeltaLor
{
    /// <summary>
    /// The engine on a game folder whose WowB.exe is a small shell script standing in for the
    /// client.
    /// </summary>
    public class EngineTests
    {
        readonly string folder = Support.NewFolder();
        readonly BlockingCollection<int> phases = new BlockingCollection<int>();
        readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
        readonly Engine engine = new Engine();

        public EngineTests()
        {
            engine.Phase += phases.Add;
            engine.Error += errors.Enqueue;
        }

        void Client(string script)
        {
            string exe = Path.Combine(folder, "WowB.exe");
            File.WriteAllText(exe, "#!/bin/sh\n" + script + "\n");
            // Marks the script executable so Engine can start it directly.
            using (var chmod = Process.Start("chmod", "+x \"" + exe + "\"")) chmod.WaitForExit();
        }

        int[] PhasesUntilEnd()
        {
            var seen = new System.Collections.Generic.List<int>();
            int phase;
            // Waits up to 20 seconds for each phase and stops at the first phase of 3 or above,
            // which ends a run.
            do { Assert.True(phases.TryTake(out phase, 20000), "no phase"); seen.Add(phase); } while (phase < 3);
            return seen.ToArray();
        }

        [Fact]
        public void Play_prepares_the_client_and_follows_it_to_its_end()
        {
            Directory.CreateDirectory(Path.Combine(folder, "WTF"));
            File.WriteAllText(Path.Combine(folder, "WTF", "ForeverLauncher.wtf"), "SET gxWindow \"1\"\nSET portal \"old.example\"\n");
            Client("echo \"$@\" > args.txt; sleep 1");
            engine.Start(folder, "ruRU");
            Assert.True(engine.Running);
            Assert.Equal(new[] { 0, 1, 2, 3 }, PhasesUntilEnd());
            Assert.False(engine.Running);
            Assert.Empty(errors);
            // Only the portal setting is rewritten; the other lines and their order stay as they
            // were written.
            Assert.Equal("SET gxWindow \"1\"\nSET portal \"play.caldano.party\"\n", File.ReadAllText(Path.Combine(folder, "WTF", "ForeverLauncher.wtf")));
            Assert.Equal("-config ForeverLauncher.wtf\n", File.ReadAllText(Path.Combine(folder, "args.txt")));
            // The chosen locale is saved under the user's roaming application data folder.
            Assert.Equal("ruRU", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ForeverLauncher", "gamelang.txt")));
            Assert.Contains("client ended, exit code 0", File.ReadAllText(Path.Combine(folder, "Logs", "launcher.log")));
        }

        [Fact]
        public void A_client_that_fails_or_is_stopped_ends_in_phase_4()
        {
            engine.Start(folder, "");
            Assert.Equal(new[] { 0, 4 }, PhasesUntilEnd());
            // Without a client executable the start fails at once and reports one client_start
            // error.
            Assert.Equal(new[] { "client_start" }, errors);
            Assert.Contains("client_start failed", File.ReadAllText(Path.Combine(folder, "Logs", "launcher.log")));

            Client("exit 3");
            engine.Start(folder, "");
            Assert.Equal(4, PhasesUntilEnd().Last());
            // Exit code 3 ends in phase 4 but raises no further Error event.
            Assert.Single(errors);

            Client("sleep 60");
            engine.Start(folder, "");
            // Waits for the first two phases, so Stop reaches a client that is already running.
            Assert.True(phases.TryTake(out _, 20000) && phases.TryTake(out _, 20000));
            engine.Stop();
            Assert.Equal(4, PhasesUntilEnd().Last());
            Assert.False(engine.Running);
        }

        [Fact]
        public void Only_the_verified_client_file_is_accepted()
        {
            Client("exit 0");
            // A script in the client's place fails the integrity check.
            Assert.Equal("clientIntegrity", Assert.Throws<LauncherException>(() => BuildCompatibility.VerifyClient(folder)).Code);
        }
    }
}
