/*
 * Builds a staged tree by hand, an archive of fixed-layout records plus a binary map of their
 * keys, positions and locale masks. It then runs CascClientInstallFinalizer or CascIndexComposer
 * on the tree and inspects the index files and settings they write. Masks follow the 40-character
 * locale order in the map: enUS is 2, enUS with frFR is 18, ruRU falls within 128 and 1023 covers
 * all ten locales.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace SeltaLor
{
    /// <summary>
    /// The casc-v7-locales finalizer and index composer on a small staged tree: one archive whose
    /// spans are listed in the map with their locale masks.
    /// </summary>
    public class FinalizerTests
    {
        readonly string tree = Support.NewFolder();

        /// <summary>
        /// Sixteen key bytes are derived from the record number, so each record's key differs and
        /// the tests can recompute it.
        /// </summary>
        static byte[] Key(int record) { return Enumerable.Range(0, 16).Select(i => (byte)(record * 31 + i)).ToArray(); }

        void Stage(string locales, params Tuple<ushort, string>[] records)
        {
            Directory.CreateDirectory(Path.Combine(tree, "Data", "data"));
            Directory.CreateDirectory(Path.Combine(tree, "_caldano"));
            using (var archive = new BinaryWriter(File.Create(Path.Combine(tree, "Data", "data", "data.000"))))
            using (var map = new BinaryWriter(File.Create(Path.Combine(tree, "_caldano", "casc-index-map.bin"))))
            {
                // The map header holds an eight-byte tag, two fixed 32-bit values, the record
                // count and then the locale order string.
                map.Write(Encoding.ASCII.GetBytes("TWOWDL1\0")); map.Write(1u); map.Write(32u); map.Write((ulong)records.Length);
                map.Write(Encoding.ASCII.GetBytes(locales));
                for (int i = 0; i < records.Length; i++)
                {
                    // Each map record gives the key, the record's archive position between two
                    // fixed words, its mask and two fixed bytes.
                    map.Write(Key(i)); map.Write(0u); map.Write((uint)archive.BaseStream.Position); map.Write(16u);
                    map.Write(records[i].Item1); map.Write((byte)1); map.Write((byte)0);
                    // Each archive record is 30 zero bytes, a four-letter signature and 12 zero
                    // bytes, 46 bytes in all, so record 1 begins at offset 46.
                    archive.Write(new byte[30]); archive.Write(Encoding.ASCII.GetBytes(records[i].Item2)); archive.Write(new byte[12]);
                }
            }
            File.WriteAllText(Path.Combine(tree, ".build.info"), "Branch!STRING:0|Tags!STRING:0|Version!STRING:0\neu|old tags|1.60.1.70450\n");
        }

        void Finalize(params string[] selected)
        {
            var manifest = Support.Parse(Support.Wire(64));
            var plan = ClientDownloadPlan.Create(manifest, Support.NewFolder(), selected, selected[0]);
            new CascClientInstallFinalizer().FinalizeAsync(tree, plan, CancellationToken.None).GetAwaiter().GetResult();
        }

        [Fact]
        public void The_finalizer_indexes_the_selected_locales_and_writes_their_settings()
        {
            const string order = "deDEenUSesESesMXfrFRkoKRptBRruRUzhCNzhTW";
            // Records 0 (mask 1023) and 1 (mask 2) include enUS; record 2 (mask 128) does not and
            // must stay out of the index.
            Stage(order, Tuple.Create((ushort)1023, "BLTE"), Tuple.Create((ushort)2, "BLTE"), Tuple.Create((ushort)128, "BLTE"));
            Finalize("enUS");
            var indexes = Directory.GetFiles(Path.Combine(tree, "Data", "data"), "*.idx").Select(File.ReadAllBytes).ToArray();
            Assert.Equal(16, indexes.Length);
            Assert.All(indexes, index => Assert.Equal(655360, index.Length));
            // Reads each index's byte count at offset 32 and splits the data from offset 40 into
            // 18-byte entries.
            var entries = indexes.SelectMany(index => Enumerable.Range(0, BitConverter.ToInt32(index, 32) / 18).Select(i => index.Skip(40 + i * 18).Take(18).ToArray())).ToArray();
            Assert.Equal(new[] { 0, 1 }.Select(i => BitConverter.ToString(Key(i), 0, 9)), entries.Select(e => BitConverter.ToString(e, 0, 9)).OrderBy(k => k));
            var second = entries.Single(e => e[0] == Key(1)[0]);
            // Bytes 9 to 13 hold 46, record 1's archive position, and the 32-bit value at byte 14
            // is also 46.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 46 }, second.Skip(9).Take(5));
            Assert.Equal(46, BitConverter.ToInt32(second, 14));
            Assert.Equal("Branch!STRING:0|Tags!STRING:0|Version!STRING:0\neu|Windows x86_64 US? enUS speech?:Windows x86_64 US? enUS text?|1.60.1.70450\n", File.ReadAllText(Path.Combine(tree, ".build.info")));
            Assert.Equal("SET textLocale \"enUS\"\nSET audioLocale \"enUS\"\n", File.ReadAllText(Path.Combine(tree, "_classic_beta_", "WTF", "Config.wtf")));
            Assert.Contains("\"SelectedLocales\":[\"enUS\"]", File.ReadAllText(Path.Combine(tree, "_caldano", "install-state.json")));
        }

        [Fact]
        public void The_composer_refuses_bad_maps_and_spans_of_the_selection()
        {
            const string order = "deDEenUSesESesMXfrFRkoKRptBRruRUzhCNzhTW";
            string map = Path.Combine(tree, "_caldano", "casc-index-map.bin");
            Stage(order, Tuple.Create((ushort)2, "BLTE"), Tuple.Create((ushort)128, "XXXX"));
            // With enUS selected, the XXXX record lies outside the selection, so composing
            // succeeds.
            CascIndexComposer.Compose(tree, map, GameLanguages.Mask(new[] { "enUS" }));
            // A second compose over the indexes that were just written is refused.
            Assert.Equal("casc_fresh_staging_required", Assert.Throws<InvalidDataException>(() => CascIndexComposer.Compose(tree, map, 2)).Message);
            foreach (var index in Directory.GetFiles(Path.Combine(tree, "Data", "data"), "*.idx")) File.Delete(index);
            // Once the indexes are removed, selecting ruRU takes in the XXXX record, and its
            // signature is refused.
            Assert.Equal("casc_span_signature", Assert.Throws<InvalidDataException>(() => CascIndexComposer.Compose(tree, map, GameLanguages.Mask(new[] { "ruRU" }))).Message);
            Stage(order.Replace("enUS", "enGB"), Tuple.Create((ushort)2, "BLTE"));
            // A map whose order lists enGB in place of enUS is refused, even though the mask is
            // valid.
            Assert.Equal("casc_map_locales", Assert.Throws<InvalidDataException>(() => CascIndexComposer.Compose(tree, map, 2)).Message);
            // The repeated enUS counts once: 2 | 16 = 18.
            Assert.Equal(18, GameLanguages.Mask(new[] { "enUS", "frFR", "enUS" }));
            Assert.Equal("casc_locale_selection", Support.Code(() => GameLanguages.Mask(new[] { "enGB" })));
        }

        [Fact]
        public void The_finalizer_refuses_a_build_info_of_another_build()
        {
            Stage("deDEenUSesESesMXfrFRkoKRptBRruRUzhCNzhTW", Tuple.Create((ushort)2, "BLTE"));
            // This build info lacks the Branch column and names another version.
            File.WriteAllText(Path.Combine(tree, ".build.info"), "Tags!STRING:0|Version!STRING:0\nold|1.60.1.70449\n");
            Assert.Equal("casc_build_info", Support.Code(() => Finalize("enUS")));
        }
    }
}
