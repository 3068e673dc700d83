/*
 * Runs the built launcher as a separate process for each command-line mode. Each test checks the
 * exit code, standard error, and the JSON proof files and images the mode writes. Judging by the
 * assertions, exit 0 means success, 2 a rejected call (usage or a coded install error) and 1 a
 * failed run. Each run gets a fresh temp folder from Support.NewFolder, except where a test reuses
 * one on purpose to cause an error.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SeltaLor
{
    /// <summary>
    /// The command-line modes, run through the built launcher as a user runs them.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void Smoke_renders_the_launcher_window()
        {
            string output = Path.Combine(Support.NewFolder(), "smoke");
            // Item1 is the exit code; the arguments are the output folder, "1" and the language.
            Assert.Equal(0, Support.Run("--smoke", output, "1", "uk").Item1);
            var proof = Support.Json(Path.Combine(output, "gui-smoke.json"));
            Assert.True(proof["Rendered"]);
            Assert.Equal(13, proof["Controls"]);
            Assert.Equal("uk", proof["Language"]);
            Assert.True(File.Exists(Path.Combine(output, "native-window.png")));
        }

        [Fact]
        public void Main_answers_a_wrong_call_with_usage_or_the_error()
        {
            // An unknown flag, --check-catalog without a proof path, and --install with three
            // arguments instead of four each print usage and exit 2.
            foreach (var args in new[] { new[] { "--bogus" }, new[] { "--check-catalog" }, new[] { "--install", "a", "b", "c" } })
            {
                var run = Support.Run(args);
                Assert.Equal(2, run.Item1);
                Assert.StartsWith("usage: SeltaLorLauncher.exe", run.Item2);
            }
            // NewFolder has already created this folder, and the run fails with exit 1 and
            // preview_output_exists on stderr.
            var failed = Support.Run("--preview-catalog", Support.NewFolder(), "en");
            Assert.Equal(1, failed.Item1);
            Assert.Contains("preview_output_exists", failed.Item2);
        }

        [Fact]
        public void Check_catalog_reports_the_pinned_catalog()
        {
            string proof = Path.Combine(Support.NewFolder(), "catalog.json");
            Assert.Equal(0, Support.Run("--check-catalog", proof).Item1);
            var report = Support.Json(proof);
            Assert.True(report["Success"]);
            Assert.Equal(ClientCatalogPin.ManifestSha256, report["ManifestSha256"]);
            // The report's locales must list GameLanguages.Ids in the same order; each entry is a
            // deserialized dictionary, read through dynamic.
            Assert.Equal(GameLanguages.Ids, ((object[])report["Locales"]).Select(l => (string)((dynamic)l)["Id"]).ToArray());
        }

        [Fact]
        public void Preview_renders_the_install_dialog_from_the_catalog()
        {
            string output = Path.Combine(Support.NewFolder(), "preview");
            // Asking for "ru" gives the locales enUS and ruRU, with ruRU as primary; the image
            // name keeps the short code.
            Assert.Equal(0, Support.Run("--preview-catalog", output, "ru").Item1);
            var report = Support.Json(Path.Combine(output, "catalog-preview.json"));
            Assert.True(report["Rendered"]);
            Assert.Equal(new object[] { "enUS", "ruRU" }, report["Locales"]);
            Assert.Equal("ruRU", report["Primary"]);
            Assert.True(File.Exists(Path.Combine(output, "client-install-ru.png")));
        }

        [Fact]
        public void Install_downloads_the_client_from_the_stand_in_servers()
        {
            // The proof file lies beside parent, not inside it, so it does not count against the
            // check that parent holds only the client folder.
            string parent = Support.NewFolder(), proof = Path.Combine(parent, "..", Path.GetFileName(parent) + ".json");
            Assert.Equal(0, Support.Run("--install", parent, "enUS,ruRU", "ruRU", proof).Item1);
            string client = Path.Combine(parent, "CALDANO.PARTY-Client-1.60.1.70450");
            var manifest = ClientCatalog.Load();
            // .build.info is left out of the hash check; its content is checked below instead.
            foreach (var file in manifest.Files.Where(f => f.Path != ".build.info"))
                Assert.Equal(file.Sha256, Config.Hash(File.ReadAllBytes(Path.Combine(client, file.Path))));
            // The locale field joins a speech tag and a text tag for each selected locale,
            // separated by colons.
            Assert.Contains("|Windows x86_64 US? enUS speech?:Windows x86_64 US? enUS text?:Windows x86_64 US? ruRU speech?:Windows x86_64 US? ruRU text?|1.60.1.70450|", File.ReadAllText(Path.Combine(client, ".build.info")));
            Assert.Equal(16, Directory.GetFiles(Path.Combine(client, "Data", "data"), "*.idx").Length);
            // Config.wtf uses bare \n line endings and sets both the text and the audio locale to
            // the primary locale.
            Assert.Equal("SET textLocale \"ruRU\"\nSET audioLocale \"ruRU\"\n", File.ReadAllText(Path.Combine(client, "_classic_beta_", "WTF", "Config.wtf")));
            Assert.Contains("\"PrimaryLocale\":\"ruRU\"", File.ReadAllText(Path.Combine(client, "_caldano", "install-state.json")));
            // Nothing but the client folder may remain in parent after the install.
            Assert.Equal(new[] { "CALDANO.PARTY-Client-1.60.1.70450" }, Directory.GetFileSystemEntries(parent).Select(Path.GetFileName));

            // A second install into the same parent exits 2 and writes target_exists to the proof.
            // An unknown locale in the selection gives selection_locale.
            Assert.Equal(2, Support.Run("--install", parent, "enUS,ruRU", "ruRU", proof).Item1);
            Assert.Equal("target_exists", Support.Json(proof)["Code"]);
            Assert.Equal(2, Support.Run("--install", Support.NewFolder(), "enUS,xxXX", "enUS", proof).Item1);
            Assert.Equal("selection_locale", Support.Json(proof)["Code"]);
        }

        [Fact]
        public void Store_update_self_test_passes()
        {
            string proof = Path.Combine(Support.NewFolder(), "store.json");
            Assert.Equal(0, Support.Run("--store-ui-tests", proof).Item1);
            // This proof uses a lowercase "passed" key, unlike the PascalCase keys in the other
            // reports.
            Assert.True(Support.Json(proof)["passed"]);
        }

        /// <summary>
        /// Under Mono, Environment.SystemDirectory is empty, so the harness stops where it builds a
        /// path from it; every check before that must pass, and nothing else may fail.
        /// </summary>
        [Fact]
        public void Download_dialog_self_test_passes_up_to_the_platform_limit()
        {
            string output = Path.Combine(Support.NewFolder(), "download-ui");
            int exit = Support.Run("--download-ui-tests", output).Item1;
            var report = Support.Json(Path.Combine(output, "client-download-ui-tests.json"));
            // failures is a JSON array, deserialized as object[] and cast to strings.
            var failures = ((object[])report["failures"]).Cast<string>().ToArray();
            if (Environment.SystemDirectory.Length > 0) { Assert.Equal(0, exit); Assert.Empty(failures); return; }
            Assert.Equal(new[] { "harness_exception: ArgumentException: The specified path is not of a legal form." }, failures);
            // At least 19 checks must have run before the harness stopped, so an earlier failure
            // cannot hide behind the expected exception.
            Assert.True(report["checkCount"] >= 19);
        }
    }
}
