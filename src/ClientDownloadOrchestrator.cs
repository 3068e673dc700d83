/*
 * Builds a locale-trimmed install of a staged client tree and records the chosen game locale.
 * GameLanguages maps ten locale ids to display names and to bit masks, and writes the engine
 * locale to a per-user text file. CascClientInstallFinalizer works on a staging tree in a fixed
 * order. It deletes the sixteen generated index files, then CascIndexComposer reads the binary map
 * and writes one index per bucket, holding only records whose locale mask meets the selection. It
 * then rewrites the .build.info tags, Config.wtf and an install-state JSON. Mask bit positions
 * follow the order of GameLanguages.Ids, and that order must match the locale string in the map
 * header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SeltaLor {
    static class GameLanguages {
        /// <summary>
        /// The position in this array is the bit index used by Mask and by the map file's locale
        /// masks, so reordering it changes every mask.
        /// </summary>
        internal static readonly string[] Ids = { "deDE", "enUS", "esES", "esMX", "frFR", "koKR", "ptBR", "ruRU",
            "zhCN", "zhTW" };
        /// <summary>
        /// Parallel to Ids, with the same length and order, so Name can reuse the index.
        /// </summary>
        static readonly string[] Names = { "Deutsch", "English (US)", "Español (España)", "Español (Latinoamérica)",
            "Français", "한국어", "Português (Brasil)", "Русский", "简体中文", "繁體中文" };
        internal static bool Known(string id) { return Array.IndexOf(Ids, id) >= 0; }
        /// <summary>
        /// Unknown ids fall back to the id itself instead of failing.
        /// </summary>
        internal static string Name(string id) {
            int index = Array.IndexOf(Ids, id);
            return index < 0 ? id : Names[index];
        }
        /// <summary>
        /// ORs one bit per id, so duplicates are harmless; for example {"enUS","frFR"} sets bits 1
        /// and 4, giving 18. An unknown id or an empty sequence throws.
        /// </summary>
        internal static ushort Mask(IEnumerable<string> ids) {
            ushort mask = 0;
            foreach (var id in ids) {
                var index = Array.IndexOf(Ids, id);
                if (index < 0) throw new ClientDownloadException("casc_locale_selection");
                mask |= unchecked((ushort)(1 << index));
            }
            if (mask == 0) throw new ClientDownloadException("casc_locale_selection");
            return mask;
        }
        /// <summary>
        /// The id is checked before any file is touched, so an unknown id leaves the preference
        /// file as it was.
        /// </summary>
        internal static void SelectEngineLocale(string id) {
            if (!Known(id)) throw new ClientDownloadException("selection_locale");
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ForeverLauncher");
            // Reparse checks run both before and after CreateDirectory, so a link created in
            // between is also caught.
            DownloadSafety.RejectReparseParents(directory);
            Directory.CreateDirectory(directory);
            DownloadSafety.RejectReparseParents(directory);
            var path = Path.Combine(directory, "gamelang.txt");
            // The backup holds the first content seen, because it is written only when no backup
            // exists yet and later runs never overwrite it.
            var backup = path + ".caldano-backup";
            byte[] existing = null;
            if (File.Exists(path)) {
                using (var input = DownloadSafety.OpenFile(path, FileMode.Open, FileAccess.Read)) {
                    // A preference file larger than 128 bytes is rejected rather than read or
                    // overwritten.
                    if (input.Length > 128) throw new ClientDownloadException("game_locale_preference");
                    existing = DownloadSafety.ReadExactly(input, checked((int)input.Length));
                }
            }
            if (existing != null && !File.Exists(backup)) {
                using (var output = DownloadSafety.OpenFile(backup, FileMode.CreateNew, FileAccess.Write)) {
                    output.Write(existing, 0, existing.Length); output.Flush(true);
                }
            }
            // Leading or trailing whitespace in the stored value is ignored, and a matching value
            // causes no write, though the backup may already have been made above.
            if (existing != null && Encoding.UTF8.GetString(existing).Trim() == id) return;
            WriteText(path, id);
        }
        /// <summary>
        /// Writes through a uniquely named temporary file beside the target and then swaps it in.
        /// Readers therefore see either the old content or the full new content, not a partial
        /// write.
        /// </summary>
        internal static void WriteText(string path, string text) {
            DownloadSafety.RejectReparseParents(path);
            var directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            DownloadSafety.RejectReparseParents(directory);
            // A fresh GUID per call keeps concurrent writers from colliding on the temp name, and
            // CreateNew fails rather than reuse an existing file.
            var temp = path + ".caldano-" + Guid.NewGuid().ToString("N") + ".tmp";
            var bytes = new UTF8Encoding(false).GetBytes(text);
            try {
                using (var output = DownloadSafety.OpenFile(temp, FileMode.CreateNew, FileAccess.Write)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                if (File.Exists(path)) {
                    // The target is opened and closed through DownloadSafety.OpenFile before
                    // File.Replace so that helper's checks run on the existing file; File.Replace
                    // with a null backup keeps no copy of the old content.
                    using (var existing = DownloadSafety.OpenFile(path, FileMode.Open, FileAccess.Read)) { }
                    File.Replace(temp, path, null);
                }
                else File.Move(temp, path);
            } finally {
                // Runs after both success and failure; after a successful Replace or Move the temp
                // no longer exists, so only a leftover from a failed attempt is deleted.
                if (File.Exists(temp)) {
                    using (var cleanup = DownloadSafety.OpenFile(temp, FileMode.Open, FileAccess.Read)) { }
                    File.Delete(temp);
                }
            }
        }
    }
    sealed class CascClientInstallFinalizer : IClientInstallFinalizer {
        public string Layout { get { return "casc-v7-locales"; } }
        /// <summary>
        /// The first sixteen entries are Data/data/0000000001.idx through 0f00000001.idx, one per
        /// bucket; FinalizeAsync relies on that ordering when it takes sixteen.
        /// </summary>
        static readonly string[] Generated = Enumerable.Range(0, 16).Select(i => "Data/data/" + i.ToString("x2", System.Globalization.CultureInfo.InvariantCulture) + "00000001.idx").Concat(new[] { "_classic_beta_/WTF/Config.wtf", "_caldano/install-state.json" }).ToArray();
        /// <summary>
        /// Wraps the shared static array instead of exposing it, so callers cannot change it
        /// through this property.
        /// </summary>
        public IReadOnlyList<string> GeneratedPaths { get { return new System.Collections.ObjectModel.ReadOnlyCollection<string>(Generated); } }
        public IReadOnlyList<string> ModifiedPaths { get { return new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { ".build.info" }); } }
        /// <summary>
        /// The steps run on the thread pool in a fixed order: indexes are cleared, then rebuilt,
        /// and only then are .build.info, Config.wtf and the state file written. Cancellation is
        /// checked between steps.
        /// </summary>
        public Task FinalizeAsync(string stagingTree, ClientDownloadPlan plan, CancellationToken cancellation) {
            return Task.Run(() => {
                cancellation.ThrowIfCancellationRequested();
                // Earlier indexes have to go because Compose refuses a data folder that already
                // holds any .idx and writes each bucket with CreateNew.
                foreach (var relative in Generated.Take(16)) {
                    var path = DownloadSafety.ChildPath(stagingTree, relative);
                    DownloadSafety.RejectReparseParents(path);
                    if (System.IO.File.Exists(path)) { using (var input = DownloadSafety.OpenFile(path, System.IO.FileMode.Open, System.IO.FileAccess.Read)) { } System.IO.File.Delete(path); }
                }
                CascIndexComposer.Compose(stagingTree, DownloadSafety.ChildPath(stagingTree, "_caldano/casc-index-map.bin"), GameLanguages.Mask(plan.SelectedLocales), cancellation);
                cancellation.ThrowIfCancellationRequested();
                var buildInfoPath = DownloadSafety.ChildPath(stagingTree, ".build.info");
                string text;
                using (var input = DownloadSafety.OpenFile(buildInfoPath, FileMode.Open, FileAccess.Read)) {
                    if (input.Length > 32768) throw new ClientDownloadException("casc_build_info");
                    // The strict decoder throws on invalid UTF-8 rather than replacing bytes, and
                    // files over 32768 bytes are rejected first.
                    text = new UTF8Encoding(false, true).GetString(DownloadSafety.ReadExactly(input, checked((int)input.Length)));
                }
                // Exactly one header row and one value row are accepted. Blank lines are dropped
                // by the split, and a BOM is removed from the start.
                var normalized = text.TrimStart('\uFEFF'); var lines = normalized.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length != 2) throw new ClientDownloadException("casc_build_info");
                var header = lines[0].TrimEnd('\r').Split('|'); var values = lines[1].TrimEnd('\r').Split('|');
                var tagIndex = Array.FindIndex(header, x => x.StartsWith("Tags!", StringComparison.Ordinal));
                var versionIndex = Array.FindIndex(header, x => x.StartsWith("Version!", StringComparison.Ordinal));
                // The staged build must be the one the manifest names, and column counts must
                // agree so the Tags index is valid in the values row.
                if (tagIndex < 0 || versionIndex < 0 || header.Length != values.Length || values[versionIndex] != plan.Manifest.ClientBuild) throw new ClientDownloadException("casc_build_info");
                // Each locale adds a speech tag and a text tag joined with ':'; ["enUS"] gives
                // "Windows x86_64 US? enUS speech?:Windows x86_64 US? enUS text?".
                values[tagIndex] = string.Join(":", plan.SelectedLocales.SelectMany(id => new[] { "Windows x86_64 US? " + id + " speech?", "Windows x86_64 US? " + id + " text?" }));
                WriteStagedText(stagingTree, ".build.info", string.Join("|", header) + "\n" + string.Join("|", values) + "\n");
                cancellation.ThrowIfCancellationRequested();
                // Text and audio both use the primary locale.
                WriteStagedText(stagingTree, "_classic_beta_/WTF/Config.wtf", "SET textLocale \"" + plan.PrimaryLocale + "\"\nSET audioLocale \"" + plan.PrimaryLocale + "\"\n");
                // Records what was installed: manifest hash, build and locales, tagged with schema
                // version 1.
                var state = Config.Json.Serialize(new { SchemaVersion = 1, ManifestSha256 = plan.Manifest.ManifestSha256, ClientBuild = plan.Manifest.ClientBuild, SelectedLocales = plan.SelectedLocales.ToArray(), PrimaryLocale = plan.PrimaryLocale });
                WriteStagedText(stagingTree, "_caldano/install-state.json", state + "\n");
            }, cancellation);
        }
        /// <summary>
        /// Unlike WriteText, this overwrites in place: it opens or creates the file, truncates it
        /// to zero and then writes.
        /// </summary>
        static void WriteStagedText(string tree, string relative, string text) {
            var path = DownloadSafety.ChildPath(tree, relative);
            DownloadSafety.RejectReparseParents(path);
            var directory = System.IO.Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            DownloadSafety.RejectReparseParents(directory);
            var bytes = new UTF8Encoding(false).GetBytes(text);
            using (var output = DownloadSafety.OpenFile(path, FileMode.OpenOrCreate, FileAccess.ReadWrite)) { output.SetLength(0); output.Write(bytes, 0, bytes.Length); output.Flush(true); }
        }
    }
    static class CascIndexComposer {
        /// <summary>
        /// The low ten bits, one per locale in LocaleOrder; any higher bit in a mask is rejected.
        /// </summary>
        internal const ushort AllLocales = 1023;
        const uint SegmentSize = 1u << 30;
        /// <summary>
        /// Every index file is padded to at least this many bytes, 640 KiB.
        /// </summary>
        const int MinimumIndexSize = 655360;
        const ulong MaximumStorageOffset = 1098437885952UL;
        static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("TWOWDL1\0");
        /// <summary>
        /// The ten ids of GameLanguages.Ids concatenated in the same order. The map header must
        /// match it byte for byte, which ties its mask bits to Mask's.
        /// </summary>
        const string LocaleOrder = "deDEenUSesESesMXfrFRkoKRptBRruRUzhCNzhTW";
        /// <summary>
        /// Streams the map file once, keeps the selected records and validates each against its
        /// archive. It buckets the 18-byte entries, then writes sixteen index files, including
        /// empty ones.
        /// </summary>
        internal static void Compose(string treeRoot, string mapFile, ushort selectedMask, CancellationToken cancellation = default(CancellationToken)) {
            cancellation.ThrowIfCancellationRequested(); if (selectedMask == 0 || (selectedMask & ~AllLocales) != 0) throw new InvalidDataException("casc_locale_selection");
            string fullTreeRoot = Path.GetFullPath(treeRoot);
            var dataRoot = Path.Combine(fullTreeRoot, "Data", "data"); RejectReparseAncestors(dataRoot);
            // Requires a data folder with no .idx files, so the output can be created with
            // CreateNew.
            if (!Directory.Exists(dataRoot) || Directory.GetFiles(dataRoot, "*.idx", SearchOption.TopDirectoryOnly).Length != 0) throw new InvalidDataException("casc_fresh_staging_required");
            RejectReparseAncestors(Path.GetFullPath(mapFile));
            var buckets = new List<byte[]>[16]; for (int b = 0; b < 16; b++) buckets[b] = new List<byte[]>();
            var archives = new Dictionary<uint, FileStream>(); var keys = new HashSet<string>(StringComparer.Ordinal);
            try {
                using (var map = new FileStream(mapFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var mapReader = new BinaryReader(map, System.Text.Encoding.ASCII)) {
                    var actual = Exact(mapReader, 8); for (int i = 0; i < 8; i++) if (actual[i] != Magic[i]) throw new InvalidDataException("casc_map_magic");
                    if (mapReader.ReadUInt32() != 1 || mapReader.ReadUInt32() != 32) throw new InvalidDataException("casc_map_version");
                    // The header is 64 bytes (8 magic, two uint32, one uint64, 40 locale chars),
                    // and each record is 32 bytes. A length mismatch rejects truncated or padded
                    // maps, and the checked multiply guards the count.
                    ulong recordCount = mapReader.ReadUInt64(); if (recordCount == 0 || recordCount > 4000000 || map.Length != 64 + checked((long)recordCount * 32)) throw new InvalidDataException("casc_map_length");
                    if (Encoding.ASCII.GetString(Exact(mapReader, 40)) != LocaleOrder) throw new InvalidDataException("casc_map_locales");
                    for (ulong record = 0; record < recordCount; record++) {
                        /// <summary>
                        /// Cancellation is polled once every 256 records rather than on every
                        /// record.
                        /// </summary>
                        if ((record & 255) == 0) cancellation.ThrowIfCancellationRequested();
                        /// <summary>
                        /// Record layout: 16-byte key, then archive, offset and length as uint32, a
                        /// uint16 locale mask, a flags byte and one ignored byte.
                        /// </summary>
                        var key = Exact(mapReader, 16); uint archive = mapReader.ReadUInt32(); uint offset = mapReader.ReadUInt32(); uint length = mapReader.ReadUInt32(); ushort mask = mapReader.ReadUInt16(); byte flags = mapReader.ReadByte(); mapReader.ReadByte();
                        if (mask == 0 || (mask & ~AllLocales) != 0) throw new InvalidDataException("casc_map_membership");
                        /// <summary>
                        /// The mask is validated before this skip, so records for unselected
                        /// locales are still format-checked.
                        /// </summary>
                        if ((mask & selectedMask) == 0) continue;
                        /// <summary>
                        /// The span plus a 30-byte prefix must fit inside one 2^30-byte segment,
                        /// and the record must have flag bit 0 set.
                        /// </summary>
                        if ((flags & 1) == 0 || archive > 1023 || offset >= SegmentSize || length <= 8 || length > SegmentSize - 30 || offset + (ulong)length + 30 > SegmentSize) throw new InvalidDataException("casc_map_record_range");
                        /// <summary>
                        /// Only the first nine key bytes go into the index, so duplicates are
                        /// judged on those nine. A repeat is fatal even if the full keys differ.
                        /// </summary>
                        string keyHex = BitConverter.ToString(key, 0, 9); if (!keys.Add(keyHex)) throw new InvalidDataException("casc_map_duplicate_key");
                        /// <summary>
                        /// Each archive file is opened once and cached by number; the finally block
                        /// below disposes every opened stream, even on failure.
                        /// </summary>
                        FileStream data; if (!archives.TryGetValue(archive, out data)) {
                            var path = Path.Combine(dataRoot, "data." + archive.ToString("D3", System.Globalization.CultureInfo.InvariantCulture)); RejectReparseAncestors(path);
                            data = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); archives.Add(archive, data);
                            if (data.Length > SegmentSize) throw new InvalidDataException("casc_archive_size");
                        }
                        /// <summary>
                        /// Checks the real file length, since the map's ranges only guarantee fit
                        /// within the segment size.
                        /// </summary>
                        if ((ulong)data.Length < (ulong)offset + length + 30) throw new InvalidDataException("casc_span_outside_archive");
                        /// <summary>
                        /// Four fixed signature bytes must sit right after the 30-byte prefix at
                        /// the record's offset.
                        /// </summary>
                        data.Position = offset + 30; if (data.ReadByte() != 66 || data.ReadByte() != 76 || data.ReadByte() != 84 || data.ReadByte() != 69) throw new InvalidDataException("casc_span_signature");
                        var entry = new byte[18]; Buffer.BlockCopy(key, 0, entry, 0, 9);
                        /// <summary>
                        /// Bytes 9..13 hold archive&lt;&lt;30|offset big-endian; archive 2, offset
                        /// 0x100 gives 0x80000100, stored as 00 80 00 01 00.
                        /// </summary>
                        ulong storage = ((ulong)archive << 30) | offset; for (int i = 0; i < 5; i++) entry[13 - i] = (byte)(storage >> (i * 8));
                        /// <summary>
                        /// The size is little-endian and includes the 30-byte prefix.
                        /// </summary>
                        uint encodedSize = length + 30; for (int i = 0; i < 4; i++) entry[14 + i] = (byte)(encodedSize >> (i * 8));
                        /// <summary>
                        /// XORs the nine key bytes and folds the high nibble into the low one; an
                        /// XOR of 0xA7 gives 7^0xA = 13.
                        /// </summary>
                        byte bucket = 0; for (int i = 0; i < 9; i++) bucket ^= key[i]; bucket = (byte)(((bucket & 15) ^ (bucket >> 4)) & 15);
                        buckets[bucket].Add(entry);
                    }
                }
            } finally { foreach (var stream in archives.Values) stream.Dispose(); }
            // Nothing is written when no record matches the selection.
            if (keys.Count == 0) throw new InvalidDataException("casc_empty_selection");
            for (int bucket = 0; bucket < 16; bucket++) {
                cancellation.ThrowIfCancellationRequested();
                var bytes = BuildIndex(bucket, buckets[bucket]);
                cancellation.ThrowIfCancellationRequested();
                string output = Path.Combine(dataRoot, bucket.ToString("x2", System.Globalization.CultureInfo.InvariantCulture) + "00000001.idx");
                // Sixteen files are always written, with empty buckets getting a header-only
                // padded index.
                using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            }
        }
        /// <summary>
        /// Walks from the path up to the root, failing on any existing component that is a reparse
        /// point. Missing components are skipped, so the check also works before directories are
        /// created.
        /// </summary>
        static void RejectReparseAncestors(string path) { var directory = Path.GetFullPath(path); while (!String.IsNullOrEmpty(directory)) { try { if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("casc_reparse_path"); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } var parent = Path.GetDirectoryName(directory); if (parent == directory) break; directory = parent; } }
        /// <summary>
        /// BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so
        /// short reads are turned into an error here.
        /// </summary>
        static byte[] Exact(BinaryReader reader, int length) { var value = reader.ReadBytes(length); if (value.Length != length) throw new EndOfStreamException("casc_map_truncated"); return value; }
        internal static byte[] BuildIndex(int bucket, List<byte[]> entries) {
            if (bucket < 0 || bucket >= 16) throw new ArgumentOutOfRangeException("bucket");
            // CASC compares only the packed key, not the trailing archive/span metadata.
            entries.Sort(delegate(byte[] left, byte[] right) { for (int i = 0; i < 9; i++) { int compare = left[i].CompareTo(right[i]); if (compare != 0) return compare; } return 0; });
            // Entries are hashed one after another, with the two outputs carrying into the next
            // call, so the checksum depends on sorted order; an empty bucket leaves it 0.
            uint dataHash = 0, dataHash2 = 0; foreach (var entry in entries) { if (entry.Length != 18) throw new InvalidDataException("casc_index_entry_size"); HashLittle2(entry, ref dataHash, ref dataHash2); }
            // Sixteen header bytes: version 7, bucket, a zero byte, four field widths, then the
            // maximum storage offset as a uint64.
            byte[] header; using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream)) { writer.Write((ushort)7); writer.Write((byte)bucket); writer.Write((byte)0); writer.Write((byte)4); writer.Write((byte)5); writer.Write((byte)9); writer.Write((byte)30); writer.Write(MaximumStorageOffset); header = stream.ToArray(); }
            // For example, 1000 entries are 18000 bytes; 40+18000 rounds up to 20480, plus 49152
            // gives 69632, below the minimum, so the file is 655360 bytes.
            int segmentSize = checked(entries.Count * 18); int fileSize = Math.Max(MinimumIndexSize, checked(((40 + segmentSize + 4095) & ~4095) + 48 * 1024));
            // Layout: header length 16, header hash, header, 8 zero bytes, entry byte count, data
            // hash, then entries at offset 40. SetLength pads the rest with zeros.
            using (var stream = new MemoryStream(fileSize)) using (var writer = new BinaryWriter(stream)) { uint headerHash = 0, headerHash2 = 0; HashLittle2(header, ref headerHash, ref headerHash2); writer.Write(16u); writer.Write(headerHash); writer.Write(header); writer.Write(0UL); writer.Write((uint)segmentSize); writer.Write(dataHash); foreach (var entry in entries) writer.Write(entry); stream.SetLength(fileSize); return stream.ToArray(); }
        }
        static uint Rot(uint value, int bits) { return (value << bits) | (value >> (32 - bits)); }
        /// <summary>
        /// Reads up to four bytes little-endian; bytes beyond available count as zero, which is how
        /// partial tail words are formed.
        /// </summary>
        static uint U32(byte[] value, int index, int available) { uint result = 0; for (int i = 0; i < 4 && i < available; i++) result |= (uint)value[index + i] << (8 * i); return result; }
        /// <summary>
        /// pc and pb seed the hash and receive its two outputs, which lets BuildIndex chain it over
        /// many arrays. Full 12-byte blocks are mixed while more than 12 bytes remain, leaving a
        /// tail of 1 to 12 bytes.
        /// </summary>
        internal static void HashLittle2(byte[] key, ref uint pc, ref uint pb) {
            uint a = (uint)(0xdeadbeef + key.Length) + pc, b = a, c = a + pb; int offset = 0, remaining = key.Length;
            while (remaining > 12) { a += U32(key,offset,4); b += U32(key,offset+4,4); c += U32(key,offset+8,4); a -= c; a ^= Rot(c,4); c += b; b -= a; b ^= Rot(a,6); a += c; c -= b; c ^= Rot(b,8); b += a; a -= c; a ^= Rot(c,16); c += b; b -= a; b ^= Rot(a,19); a += c; c -= b; c ^= Rot(b,4); b += a; offset += 12; remaining -= 12; }
            // Only reached for an empty key, which skips the final mix and returns the seeded
            // values.
            if (remaining == 0) { pc = c; pb = b; return; }
            a += U32(key,offset,Math.Min(remaining,4)); if (remaining > 4) b += U32(key,offset+4,Math.Min(remaining-4,4)); if (remaining > 8) c += U32(key,offset+8,remaining-8);
            c ^= b; c -= Rot(b,14); a ^= c; a -= Rot(c,11); b ^= a; b -= Rot(a,25); c ^= b; c -= Rot(b,16); a ^= c; a -= Rot(c,4); b ^= a; b -= Rot(a,14); c ^= b; c -= Rot(b,24); pc = c; pb = b;
        }
    }
}
