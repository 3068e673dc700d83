/*
 * Checks ClientManifest parsing against its pin and contract, and the file selection made by
 * ClientDownloadPlan. Refusal builds a wire with the client executable first, a 150-byte file in
 * 64-byte chunks and a two-byte ruRU file. It applies one change and returns the refusal code.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SeltaLor
{
    public class ManifestTests
    {
        static readonly byte[] Data = Enumerable.Range(0, 150).Select(i => (byte)i).ToArray();

        static string Refusal(Action<ClientManifest.ManifestWire> change)
        {
            // The 150-byte file splits into chunks at offsets 0, 64 and 128, of 64, 64 and 22
            // bytes.
            var wire = Support.Wire(64, Support.File("Data/data.000", Data, 64), Support.File("Data/ru.bin", new byte[] { 1, 2 }, 64, "ruRU"));
            change(wire);
            return Support.Code(() => Support.Parse(wire));
        }

        [Fact]
        public void The_pin_guards_the_exact_bytes()
        {
            var bytes = Encoding.UTF8.GetBytes("{\"schema\":1}");
            // The pin is checked before any parsing, so a wrong hash fails even on this small
            // body.
            Assert.Equal("manifest_hash", Support.Code(() => ClientManifest.ParseAndVerify(bytes, new string('A', 64))));
            // A two-character pin is refused for its size.
            Assert.Equal("manifest_size_or_pin", Support.Code(() => ClientManifest.ParseAndVerify(bytes, "A1")));
            // Matching the pin gets past the hash check, and the body then fails because it lacks
            // the required fields.
            Assert.Equal("manifest_contract", Support.Code(() => ClientManifest.ParseAndVerify(bytes, DownloadSafety.Hash(bytes))));
        }

        [Fact]
        public void Chunks_must_tile_each_file()
        {
            // Offset 65 leaves a one-byte gap after the first chunk.
            Assert.Equal("manifest_chunk", Refusal(w => w.files[1].chunks[1].offset = 65));
            // A 63-byte first chunk no longer reaches the second chunk at 64.
            Assert.Equal("manifest_chunk", Refusal(w => w.files[1].chunks[0].bytes = 63));
            Assert.Equal("manifest_chunk_coverage", Refusal(w => w.files[1].bytes = 151));
            // Two chunks end at 128, short of the 150 bytes declared.
            Assert.Equal("manifest_chunk_coverage", Refusal(w => w.files[1].chunks = w.files[1].chunks.Take(2).ToArray()));
        }

        [Fact]
        public void Locales_and_paths_must_be_known_and_distinct()
        {
            Assert.Equal("manifest_locale", Refusal(w => w.locales[1].id = "xxXX"));
            // enUS is already listed, so this creates a repeated id.
            Assert.Equal("manifest_locale", Refusal(w => w.locales[1].id = "enUS"));
            Assert.Equal("manifest_locale", Refusal(w => w.locales[1].speechVerified = false));
            Assert.Equal("manifest_file_locale", Refusal(w => w.files[2].requiredForLocales = new[] { "deDE" }));
            // This is the same path as the data file apart from letter case.
            Assert.Equal("manifest_file", Refusal(w => w.files[2].path = "data/DATA.000"));
            // The new path would turn an existing file into a folder.
            Assert.Equal("manifest_path_collision", Refusal(w => w.files[2].path = "Data/data.000/ru.bin"));
            Assert.Equal("unsafe_path", Refusal(w => w.files[2].path = "../ru.bin"));
            Assert.Equal("manifest_client_exe", Refusal(w => w.files[0].requiredForLocales = new[] { "enUS" }));
            // That layout is refused here because the wire has no map file for it.
            Assert.Equal("manifest_casc_map", Refusal(w => w.layout = "casc-v7-locales"));
        }

        [Fact]
        public void A_plan_takes_the_files_of_the_selected_locales()
        {
            var manifest = Support.Parse(Support.Wire(64, Support.File("Data/data.000", Data, 64), Support.File("Data/ru.bin", new byte[] { 1, 2 }, 64, "ruRU")));
            string parent = Support.NewFolder();
            var english = ClientDownloadPlan.Create(manifest, parent, new[] { "enUS" }, "enUS");
            // ru.bin is left out, and the client executable under _classic_beta_ follows the data
            // file.
            Assert.Equal(new[] { "Data/data.000", "_classic_beta_/WowB.exe" }, english.Files.Select(f => f.Path));
            var both = ClientDownloadPlan.Create(manifest, parent, new[] { "ruRU", "enUS" }, "ruRU");
            // 150 + 2 bytes of data leave 15 bytes for the client executable.
            Assert.Equal(167, both.InstalledBytes);
            // The stage folder depends on the set of locales, not on their order.
            Assert.Equal(ClientDownloadPlan.Create(manifest, parent, new[] { "enUS", "ruRU" }, "ruRU").StageDirectory, both.StageDirectory);
            Assert.NotEqual(english.StageDirectory, both.StageDirectory);
            Assert.Equal(Path.Combine(parent, "CALDANO.PARTY-Client-1.60.1.70450", "_classic_beta_"), both.GameDirectory);

            Assert.Equal("selection_required", Support.Code(() => ClientDownloadPlan.Create(manifest, parent, new string[0], "enUS")));
            Assert.Equal("selection_locale", Support.Code(() => ClientDownloadPlan.Create(manifest, parent, new[] { "enUS", "enUS" }, "enUS")));
            Assert.Equal("selection_primary", Support.Code(() => ClientDownloadPlan.Create(manifest, parent, new[] { "enUS" }, "ruRU")));
            Assert.Equal("parent_missing", Support.Code(() => ClientDownloadPlan.Create(manifest, Path.Combine(parent, "missing"), new[] { "enUS" }, "enUS")));
            Directory.CreateDirectory(Path.Combine(parent, "CALDANO.PARTY-Client-1.60.1.70450"));
            Assert.Equal("target_exists", Support.Code(() => ClientDownloadPlan.Create(manifest, parent, new[] { "enUS" }, "enUS")));
        }
    }
}
