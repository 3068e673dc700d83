/*
 * Checks that Preferences save and load through settings.json and that ClientPaths validates the
 * game folder. It checks that each DownloadWords key used by the install dialog has complete
 * Russian, Ukrainian and English texts, and how sizes are formatted. It also checks that
 * DownloadDiagnosticLog writes JSON lines that leave out the user's path text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SeltaLor
{
    /// <summary>
    /// Settings, the game folder rule, the install dialog's texts and the download diagnostics.
    /// Settings go to the folder tests/run points LocalApplicationData at.
    /// </summary>
    public class LauncherTests
    {
        /// <summary>
        /// Tests write broken files here for Preferences.Load to read.
        /// </summary>
        static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALDANO.Party", "settings.json");

        [Fact]
        public void The_language_choice_survives_a_restart()
        {
            new Preferences { Language = "ru" }.Save();
            Assert.Equal("ru", Preferences.Load().Language);
            new Preferences { Language = "uk", Folder = @"C:\Games\_classic_beta_", GameLocales = new[] { "enUS", "ruRU" }, GameLocale = "ruRU" }.Save();
            var loaded = Preferences.Load();
            Assert.Equal("uk", loaded.Language);
            Assert.Equal(@"C:\Games\_classic_beta_", loaded.Folder);
            Assert.Equal(new[] { "enUS", "ruRU" }, loaded.GameLocales);
            Assert.Equal("ruRU", loaded.GameLocale);
        }

        [Fact]
        public void A_bad_settings_file_loads_as_defaults_or_is_cleaned()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Settings));
            File.WriteAllText(Settings, "{\"Language\": uk}");
            // The unquoted value is invalid JSON, so loading falls back to the defaults, with
            // English.
            Assert.Equal("en", Preferences.Load().Language);
            File.WriteAllText(Settings, "{\"Language\":\"uk\",\"Folder\":\"" + new string('x', 9000) + "\"}");
            // The 9000-character folder makes the whole file load as defaults, which drops the
            // valid uk choice too.
            Assert.Equal("en", Preferences.Load().Language);
            // Every field here parses, but each breaks a rule: an unsupported language, a
            // 241-character folder, an unknown and a repeated locale, and a primary locale outside
            // the list.
            File.WriteAllText(Settings, "{\"Language\":\"fr\",\"Folder\":\"" + new string('x', 241) + "\",\"GameLocales\":[\"enUS\",\"xxXX\",\"enUS\"],\"GameLocale\":\"deDE\"}");
            var cleaned = Preferences.Load();
            Assert.Equal("en", cleaned.Language);
            Assert.Equal("", cleaned.Folder);
            // xxXX is dropped and the repeated enUS is kept once.
            Assert.Equal(new[] { "enUS" }, cleaned.GameLocales);
            // deDE is not among the kept locales, so it is cleared.
            Assert.Equal("", cleaned.GameLocale);
        }

        [Fact]
        public void The_game_folder_must_be_a_local_drive_letter_path()
        {
            // A fresh temporary folder is refused as well, so a path without a drive letter fails
            // even when it exists.
            foreach (var path in new[] { Support.NewFolder(), "Games", @"\\server\share\Games" })
                Assert.Equal("unsafePath", Assert.Throws<LauncherException>(() => ClientPaths.Validate(path)).Code);
        }

        [Fact]
        public void Every_install_dialog_text_exists_in_three_languages()
        {
            // Collects each literal key passed as DownloadWords.Get(language, "...") in the dialog
            // source, adds a fixed list of further keys and removes duplicates.
            var keys = Regex.Matches(File.ReadAllText(Path.Combine(Support.Repository, "src", "ClientDownloadWindow.cs")), "DownloadWords\\.Get\\(language, \"([a-z_]+)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value).Concat(new[] { "source_auto", "source_mirror", "source_primary", "preparing", "checking", "downloading", "verifying", "committing", "complete", "target_exists", "space_insufficient", "error_folder", "error_dns", "error_tls", "error_connect", "error_timeout", "error_hash", "error_resume", "error_network", "error_http", "error_http_unknown", "error", "unavailable", "error_catalog", "diagnostic_ready" }).Distinct().ToArray();
            Assert.True(keys.Length >= 50);
            foreach (var key in keys)
            {
                var texts = new[] { "ru", "uk", "en" }.Select(language => DownloadWords.Get(language, key)).ToArray();
                Assert.All(texts, text => Assert.True(text.Length > 0 && text != key, key));
                // The highest placeholder index in the English text plus one, or 0 when there is
                // none; for example, a text using {0} and {2} gives 3.
                int arguments = Regex.Matches(texts[2], "\\{(\\d)\\}").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
                var values = Enumerable.Range(0, arguments).Select(i => (object)("<" + i + ">")).ToArray();
                if (arguments > 0)
                    Assert.All(new[] { "ru", "uk", "en" }, language => Assert.All(values, value => Assert.Contains((string)value, DownloadWords.Get(language, key, values))));
            }
            // An unsupported language falls back to the Russian text.
            Assert.Equal(DownloadWords.Get("ru", "start"), DownloadWords.Get("de", "start"));
            // 3758096384 is 3.5 × 1024³ and 524288 is 512 × 1024, so the units step by 1024.
            Assert.Equal(new[] { "3.5 GB", "512 KB", "100 B" }, new[] { 3758096384L, 524288L, 100L }.Select(DownloadWords.Size));
        }

        [Fact]
        public void The_diagnostic_log_keeps_safe_lines_on_disk_and_in_memory()
        {
            var log = new DownloadDiagnosticLog(Support.NewFolder(), "1.0.7");
            log.SetCatalog(new string('a', 64), new[] { "Data/data/data.000" });
            log.Record(new ClientDownloadDiagnosticEntry("chunk_hash", "retry", "mirror", new string('b', 64), 2, 206));
            log.Record(new ClientDownloadDiagnosticEntry("C:\\Users\\secret", "request"));
            log.Progress("downloading", 10, 100, 10, "C:/Users/secret/file");
            Assert.True(log.Available && log.CanOpen());
            var lines = File.ReadAllLines(log.CurrentPath);
            Assert.Equal(lines, log.CopyText().TrimEnd('\n').Split('\n'));
            // The entry whose code looks like a path is logged as unknown_error, and a
            // session_started line comes first.
            Assert.Equal(new[] { "session_started", "chunk_hash", "unknown_error", "progress" }, lines.Select(line => (string)((dynamic)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(line))["code"]));
            // The second line names the mirror source's host.
            Assert.Contains("\"host\":\"download.caldano.party\"", lines[1]);
            Assert.DoesNotContain("secret", log.CopyText());
        }
    }
}
