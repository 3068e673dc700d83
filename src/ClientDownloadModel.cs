/*
 * Turns the raw bytes of a hash-pinned client manifest into validated, immutable specs, and then
 * into an install plan for a user's locale choice. ParseAndVerify checks the size and the SHA-256
 * pin before any JSON is decoded. It then enforces the schema contract, the locales, each file's
 * chunk layout, path collisions and the client executable entry, throwing ClientDownloadException
 * with a short code on the first violation. ClientDownloadPlan.Create filters the manifest's files
 * by the chosen locales, derives the final and staging directories, and checks every output path
 * before anything is created. ClientDownloadSources limits blob hosts to plain https bases and
 * object URIs to a sha256 name under the release bases, while ClientRangeResponse carries one
 * ranged reply and disposes its body together with its owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SeltaLor
{
    internal sealed class ClientManifest
    {
        /// <summary>
        /// Manifest size cap of 8 MiB, checked before hashing and reused as the serializer's
        /// MaxJsonLength.
        /// </summary>
        internal const int MaximumJsonBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Hash computed by DownloadSafety.Hash over the exact input bytes, not the pin string the
        /// caller passed.
        /// </summary>
        internal readonly string ManifestSha256;
        internal readonly string PackageId;
        internal readonly string ClientBuild;
        internal readonly string ClientExePath;
        internal readonly string ClientExeSha256;
        internal readonly string Layout;
        internal readonly long ChunkSize;
        internal readonly IReadOnlyList<ClientLocaleSpec> Locales;
        internal readonly IReadOnlyList<ClientFileSpec> Files;
        private ClientManifest(string hash, ManifestWire wire,
            IEnumerable<ClientLocaleSpec> locales, IEnumerable<ClientFileSpec> files)
        {
            ManifestSha256 = hash;
            PackageId = wire.packageId;
            ClientBuild = wire.clientBuild;
            ClientExePath = wire.clientExePath;
            // Stored upper-case, like the file and chunk hashes built in Parse.
            ClientExeSha256 = wire.clientExeSha256.ToUpperInvariant();
            // A missing layout means raw-files; Parse has already rejected every value other than
            // the two accepted names.
            Layout = wire.layout ?? "raw-files";
            // Copying to arrays inside read-only wrappers keeps the validated lists from being
            // changed through the caller's enumerables.
            ChunkSize = wire.chunkSize; Locales = new ReadOnlyCollection<ClientLocaleSpec>(locales.ToArray());
            Files = new ReadOnlyCollection<ClientFileSpec>(files.ToArray());
        }
        /// <summary>
        /// Production entry point: every full chunk must be at least 1 MiB.
        /// </summary>
        internal static ClientManifest ParseAndVerify(byte[] exactJsonBytes, string pinnedSha256)
        {
            return Parse(exactJsonBytes, pinnedSha256, 1024L * 1024);
        }
        /// <summary>
        /// Same checks, but the minimum chunk size is 1 byte so small fixtures can use tiny chunks.
        /// </summary>
        internal static ClientManifest ParseForTests(byte[] exactJsonBytes, string pinnedSha256)
        {
            return Parse(exactJsonBytes, pinnedSha256, 1);
        }
        /// <summary>
        /// Checks run in this order: size and pin, hash, decode, contract, locales, files and
        /// chunks, then cross-file rules. The first failure throws, so a manifest is either
        /// returned whole or not at all.
        /// </summary>
        private static ClientManifest Parse(byte[] bytes, string pin, long minimumChunkBytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumJsonBytes ||
                !DownloadSafety.ValidHash(pin))
                throw new ClientDownloadException("manifest_size_or_pin");
            // The hash is compared before decoding, so JSON reaches the parser only when it
            // matches the pin byte for byte; the hex comparison ignores case.
            string actual = DownloadSafety.Hash(bytes);
            if (!string.Equals(actual, pin, StringComparison.OrdinalIgnoreCase))
                throw new ClientDownloadException("manifest_hash");
            ManifestWire wire;
            try
            {
                // throwOnInvalidBytes makes malformed UTF-8 throw, which is reported as
                // manifest_json instead of being silently replaced.
                string text = new UTF8Encoding(false, true).GetString(bytes);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The recursion limit bounds nesting depth, on top of the length cap.
                ser.MaxJsonLength = MaximumJsonBytes; ser.RecursionLimit = 32;
                wire = ser.Deserialize<ManifestWire>(text);
            }
            catch (Exception ex) { throw new ClientDownloadException("manifest_json", ex); }
            if (wire == null || wire.schema != 1 || wire.chunkSize < minimumChunkBytes ||
                wire.chunkSize > 64L * 1024 * 1024 ||
                wire.packageId == null || !Regex.IsMatch(wire.packageId, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,79}\z") ||
                wire.clientBuild == null ||
                !Regex.IsMatch(wire.clientBuild, @"\A\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,10}\z") ||
                !DownloadSafety.ValidHash(wire.clientExeSha256))
                throw new ClientDownloadException("manifest_contract");
            if (wire.layout != null && wire.layout != "raw-files" &&
                wire.layout != "casc-v7-locales")
                throw new ClientDownloadException("manifest_layout");
            // The executable path passes the shared relative-path rules before its suffix is
            // tested.
            DownloadSafety.ValidateRelativePath(wire.clientExePath);
            if (!wire.clientExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new ClientDownloadException("manifest_client_exe");
            // Locales are capped at the number of known ids (twelve) and files at 10000.
            if (wire.locales == null || wire.locales.Length == 0 ||
                wire.locales.Length > KnownLocales.Count ||
                wire.files == null || wire.files.Length == 0 ||
                wire.files.Length > 10000)
                throw new ClientDownloadException("manifest_limits");
            var locales = new List<ClientLocaleSpec>();
            // Despite the name, this collects the ids declared by this manifest; it detects
            // duplicates and later checks the locale references of each file.
            var knownLocales = new HashSet<string>(StringComparer.Ordinal);
            foreach (LocaleWire locale in wire.locales)
            {
                // Both verified flags must be true, so a single unverified locale rejects the
                // whole manifest. Display names must be non-blank, at most 96 characters and free
                // of control characters.
                if (locale == null || locale.id == null || !KnownLocales.Contains(locale.id) ||
                    !knownLocales.Add(locale.id) || string.IsNullOrWhiteSpace(locale.nativeName) ||
                    locale.nativeName.Length > 96 || locale.nativeName.Any(char.IsControl) ||
                    !locale.textVerified || !locale.speechVerified)
                    throw new ClientDownloadException("manifest_locale");
                locales.Add(new ClientLocaleSpec(locale.id,locale.nativeName,locale.textVerified,locale.speechVerified));
            }
            // seen is case-insensitive, so paths differing only in case count as duplicates and
            // cannot clash on a case-insensitive filesystem.
            var files = new List<ClientFileSpec>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // totalChunks is counted across all files and capped at 100000.
            int totalChunks = 0; long totalBytes = 0;
            try
            {
            foreach (FileWire file in wire.files)
            {
                if (file == null) throw new ClientDownloadException("manifest_file");
                DownloadSafety.ValidateRelativePath(file.path);
                if (!seen.Add(file.path) || file.bytes < 0 || !DownloadSafety.ValidHash(file.sha256) ||
                    file.requiredForLocales == null || file.chunks == null)
                    throw new ClientDownloadException("manifest_file");
                // An empty list means the file is needed for every selection, as Plan.Create and
                // the executable check rely on.
                var locs = new HashSet<string>(StringComparer.Ordinal);
                foreach (string loc in file.requiredForLocales)
                    if (loc == null || !knownLocales.Contains(loc) || !locs.Add(loc))
                        throw new ClientDownloadException("manifest_file_locale");
                // next is the offset where the following chunk must start.
                var chunks = new List<ClientChunkSpec>(); long next = 0;
                for (int i = 0; i < file.chunks.Length; i++)
                {
                    ChunkWire c = file.chunks[i];
                    totalChunks = checked(totalChunks + 1);
                    // Chunks must be contiguous from offset 0, positive, and no larger than
                    // chunkSize, and every chunk but the last must be exactly chunkSize. For
                    // example, with 4 MiB chunks a 10 MiB file needs chunks at 0, 4 and 8 MiB of
                    // sizes 4, 4 and 2 MiB.
                    if (totalChunks > 100000 || c == null || c.offset != next || c.bytes <= 0 ||
                        c.bytes > wire.chunkSize || !DownloadSafety.ValidHash(c.sha256) ||
                        (i < file.chunks.Length - 1 && c.bytes != wire.chunkSize))
                        throw new ClientDownloadException("manifest_chunk");
                    // Checked additions turn overflow into OverflowException, which is reported
                    // below as manifest_overflow.
                    next = checked(next + c.bytes);
                    chunks.Add(new ClientChunkSpec(c.offset,c.bytes,c.sha256.ToUpperInvariant()));
                }
                // The chunk sizes must sum to the declared file size, so a zero-byte file has no
                // chunks.
                if (next != file.bytes || (file.bytes == 0 && file.chunks.Length != 0))
                    throw new ClientDownloadException("manifest_chunk_coverage");
                totalBytes = checked(totalBytes + file.bytes);
                files.Add(new ClientFileSpec(file.path,file.bytes,
                    file.sha256.ToUpperInvariant(),locs,chunks));
            }
            }
            catch (OverflowException ex)
            { throw new ClientDownloadException("manifest_overflow", ex); }
            // Directory/file conflicts must be rejected when the manifest is
            // published, not merely at install time on one host filesystem.
            foreach (string path in seen)
            {
                // Each prefix ending before a slash is looked up; for a/b/c that means a and a/b.
                // A hit means one path is a file and also a directory of another, and because seen
                // ignores case the match does too.
                int slash = path.IndexOf('/');
                while (slash >= 0)
                {
                    if (seen.Contains(path.Substring(0, slash)))
                        throw new ClientDownloadException("manifest_path_collision");
                    slash = path.IndexOf('/', slash + 1);
                }
            }
            // Ordinal match on the exact executable path. The executable must be needed for all
            // locales (empty list) and its hash must equal clientExeSha256.
            ClientFileSpec exe = files.SingleOrDefault(f => string.Equals(f.Path,wire.clientExePath,StringComparison.Ordinal));
            if (exe == null || exe.RequiredForLocales.Count != 0 ||
                !string.Equals(exe.Sha256,wire.clientExeSha256,StringComparison.OrdinalIgnoreCase))
                throw new ClientDownloadException("manifest_client_exe");
            // casc-v7-locales layout: the index map is a non-empty file,
            // always selected.
            if (wire.layout == "casc-v7-locales" &&
                !files.Any(f => f.Path == "_caldano/casc-index-map.bin" &&
                    f.RequiredForLocales.Count == 0 && f.Bytes > 0))
                throw new ClientDownloadException("manifest_casc_map");
            return new ClientManifest(actual,wire,locales,files);
        }
        /// <summary>
        /// The accepted locale ids; their count also caps how many locales a manifest may declare.
        /// </summary>
        private static readonly HashSet<string> KnownLocales = new HashSet<string>(new[]{"deDE","enUS","enGB","esES","esMX","frFR","itIT","koKR","ptBR","ruRU","zhCN","zhTW"}, StringComparer.Ordinal);
        /// <summary>
        /// The wire classes are plain JSON targets whose public field names match the keys. Missing
        /// keys keep default values, so an absent schema or chunkSize is 0 and fails the contract.
        /// </summary>
        public sealed class ManifestWire
        {
            public int schema; public string packageId; public string clientBuild;
            public string clientExePath; public string clientExeSha256;
            public string layout;
            public long chunkSize; public LocaleWire[] locales; public FileWire[] files;
        }
        public sealed class LocaleWire
        {
            public string id;
            public string nativeName;
            /// <summary>
            /// Absent flags stay false, so locales that omit them are rejected.
            /// </summary>
            public bool textVerified; public bool speechVerified;
        }
        public sealed class FileWire
        {
            public string path; public string sha256; public long bytes;
            public string[] requiredForLocales; public ChunkWire[] chunks;
        }
        public sealed class ChunkWire
        {
            public long offset; public long bytes; public string sha256;
        }
    }

    /// <summary>
    /// Immutable result of matching a parsed manifest to a locale selection and a parent directory.
    /// </summary>
    internal sealed class ClientDownloadPlan
    {
        internal readonly ClientManifest Manifest;
        internal readonly string ParentDirectory;
        internal readonly string FinalDirectory;
        internal readonly string StageDirectory;
        internal readonly string GameDirectory;
        internal readonly string PrimaryLocale;
        internal readonly IReadOnlyList<string> SelectedLocales;
        internal readonly IReadOnlyList<ClientFileSpec> Files;
        internal readonly long DownloadBytes;
        internal readonly long InstalledBytes;
        internal readonly string StageMarker;
        private ClientDownloadPlan(ClientManifest manifest,string parent,string final,string stage,
            string[] locales,string primary,ClientFileSpec[] files,long bytes)
        {
            Manifest = manifest; ParentDirectory = parent; FinalDirectory = final; StageDirectory = stage;
            // The directory that holds the client executable once the executable path is resolved
            // under the final directory.
            GameDirectory = Path.GetDirectoryName(DownloadSafety.ChildPath(final, manifest.ClientExePath));
            SelectedLocales = new ReadOnlyCollection<string>(locales);
            PrimaryLocale = primary; Files = new ReadOnlyCollection<ClientFileSpec>(files);
            DownloadBytes = bytes;
            InstalledBytes = bytes;
            // Newline-separated text of a fixed header, the manifest hash, the package id, the
            // sorted locales and the final path, so a change in any of these gives a different
            // marker.
            StageMarker = "CALDANO.CLIENT.DOWNLOAD.1\n" + manifest.ManifestSha256 + "\n" +
                manifest.PackageId + "\n" + string.Join(",",locales) + "\n" + final + "\n";
        }
        /// <summary>
        /// Validates the selection, then the parent directory, then derives names and checks every
        /// output path. It creates nothing on disk.
        /// </summary>
        internal static ClientDownloadPlan Create(ClientManifest manifest,string parentDirectory,
            string[] selectedLocales,string primaryLocale)
        {
            // A selection may not list more locales than the manifest offers; unknown or repeated
            // ids are rejected next.
            if (manifest == null || selectedLocales == null || selectedLocales.Length == 0 ||
                selectedLocales.Length > manifest.Locales.Count)
                throw new ClientDownloadException("selection_required");
            HashSet<string> known = new HashSet<string>(manifest.Locales.Select(x => x.Id),StringComparer.Ordinal);
            var selected = new HashSet<string>(StringComparer.Ordinal);
            foreach (string locale in selectedLocales)
                if (locale == null || !known.Contains(locale) || !selected.Add(locale))
                    throw new ClientDownloadException("selection_locale");
            if (primaryLocale == null || !selected.Contains(primaryLocale))
                throw new ClientDownloadException("selection_primary");
            // The parent must already exist and pass the reparse-point check before any path is
            // derived from it.
            string parent = DownloadSafety.LocalDirectory(parentDirectory);
            if (!Directory.Exists(parent)) throw new ClientDownloadException("parent_missing");
            DownloadSafety.RejectReparseParents(parent);
            // The folder name includes the build, and any existing file or directory there stops
            // the plan, so an install is never written over.
            string final = Path.Combine(parent,"CALDANO.PARTY-Client-" + manifest.ClientBuild);
            if (File.Exists(final) || Directory.Exists(final)) throw new ClientDownloadException("target_exists");
            // Ordinal sorting makes the stage name and marker independent of the caller's order:
            // frFR,deDE and deDE,frFR both become deDE,frFR.
            string[] sorted = selected.OrderBy(x => x,StringComparer.Ordinal).ToArray();
            string selectionHash = DownloadSafety.Hash(Encoding.UTF8.GetBytes(string.Join(",",sorted)));
            // The stage name combines 16 hex characters of the manifest hash with 12 of the
            // selection hash, so a repeated manifest and selection reuse one staging folder while
            // other selections get their own.
            string stage = Path.Combine(parent,".caldano-download-" + manifest.ManifestSha256.Substring(0,16) + "-" + selectionHash.Substring(0,12));
            // A file is kept when it is needed for all locales or for any selected one, ordered by
            // path for a deterministic download order.
            ClientFileSpec[] files = manifest.Files.Where(f => f.RequiredForLocales.Count == 0 || f.RequiredForLocales.Any(selected.Contains))
                .OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
            long total = 0;
            try
            {
                foreach (ClientFileSpec file in files)
                {
                    // total is the checked sum of the sizes of the selected files.
                    total = checked(total + file.Bytes);
                    // Validate the nested output paths without creating anything.
                    DownloadSafety.ChildPath(Path.Combine(stage,"tree"),file.Path);
                    DownloadSafety.ChildPath(final,file.Path);
                }
            }
            catch (OverflowException ex) { throw new ClientDownloadException("selection_overflow",ex); }
            // Length checks run on the two roots after every nested path has been resolved.
            DownloadSafety.CheckLength(stage); DownloadSafety.CheckLength(final);
            DownloadSafety.RejectReparseParents(stage);
            return new ClientDownloadPlan(manifest,parent,final,stage,sorted,primaryLocale,files,total);
        }
    }

    /// <summary>
    /// Progress snapshot; a null path is stored as an empty string.
    /// </summary>
    internal sealed class ClientDownloadProgress
    {
        internal readonly ClientDownloadStage Stage;
        internal readonly long BytesCompleted;
        internal readonly long BytesTotal;
        internal readonly long NetworkBytesTransferred;
        internal readonly string CurrentPath;
        internal ClientDownloadProgress(ClientDownloadStage stage,long done,long total,string path,
            long networkBytesTransferred = 0)
        { Stage = stage; BytesCompleted = done; BytesTotal = total; CurrentPath = path ?? ""; NetworkBytesTransferred = networkBytesTransferred; }
    }

    /// <summary>
    /// Copies the identifying values of a completed plan.
    /// </summary>
    internal sealed class ClientInstallResult
    {
        internal readonly string GameDirectory;
        internal readonly string ManifestSha256;
        internal readonly string PrimaryLocale;
        internal readonly IReadOnlyList<string> SelectedLocales;
        internal ClientInstallResult(ClientDownloadPlan plan)
        { GameDirectory = plan.GameDirectory; ManifestSha256 = plan.Manifest.ManifestSha256;
          PrimaryLocale = plan.PrimaryLocale; SelectedLocales = plan.SelectedLocales; }
    }

    internal sealed class ClientDownloadSource
    {
        internal readonly string Id; internal readonly Uri BaseUri;
        internal ClientDownloadSource(string id,Uri baseUri)
        {
            // Only the ids primary and mirror are accepted, each with a base that passes SafeBase.
            if ((id != "primary" && id != "mirror") || !ClientDownloadSources.SafeBase(baseUri))
                throw new ClientDownloadException("download_source");
            Id = id;
            BaseUri = baseUri;
        }
    }

    internal static class ClientDownloadSources
    {
        internal static ClientDownloadSource[] Release
        {
            // Each access builds new instances, so no caller shares or changes another's array.
            get { return new[]{new ClientDownloadSource("primary",new Uri("https://caldano.party/api/client/blobs/")),new ClientDownloadSource("mirror",new Uri("https://download.caldano.party/blobs/"))}; }
        }
        internal static bool SafeBase(Uri uri)
        {
            // The base must be absolute https on the default port, with no user info, query or
            // fragment, and a path ending in a slash so object names append beneath it.
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == "https" && uri.IsDefaultPort &&
                string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) &&
                string.IsNullOrEmpty(uri.Fragment) && uri.AbsolutePath.EndsWith("/", StringComparison.Ordinal);
        }
        /// <summary>
        /// Take(3) reads at most three entries, enough to detect too many without enumerating the
        /// rest. Between one and two non-null sources with distinct ids are allowed. With
        /// requireRelease each must equal a release entry by id and absolute URI, and the returned
        /// array is a fresh copy.
        /// </summary>
        internal static ClientDownloadSource[] Snapshot(IEnumerable<ClientDownloadSource> entries,bool requireRelease)
        {
            if (entries == null) throw new ClientDownloadException("download_source");
            var list = entries.Take(3).ToArray();
            if (list.Length == 0 || list.Length > 2 || list.Any(s=>s==null) ||
                list.Select(s=>s.Id).Distinct(StringComparer.Ordinal).Count()!=list.Length)
                throw new ClientDownloadException("download_source");
            foreach (var source in list)
            {
                if (!SafeBase(source.BaseUri)) throw new ClientDownloadException("download_source");
                if (requireRelease && !Release.Any(known=>known.Id==source.Id&&
                    known.BaseUri.AbsoluteUri==source.BaseUri.AbsoluteUri))
                    throw new ClientDownloadException("download_source");
            }
            return list;
        }
        /// <summary>
        /// An object URI is accepted only under a release base plus sha256/, followed by exactly 64
        /// lowercase hex characters and nothing more; upper-case hex fails.
        /// </summary>
        internal static void ValidateObjectUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != "https" ||
                !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new ClientDownloadException("download_source");
            foreach (ClientDownloadSource source in Release)
            {
                string prefix = source.BaseUri.AbsoluteUri + "sha256/";
                if (!uri.AbsoluteUri.StartsWith(prefix, StringComparison.Ordinal)) continue;
                string tail = uri.AbsoluteUri.Substring(prefix.Length);
                if (Regex.IsMatch(tail, @"\A[0-9a-f]{64}\z"))
                    return;
            }
            throw new ClientDownloadException("download_source");
        }
    }

    /// <summary>
    /// One ranged reply: the status, the lengths and range bounds, an encoded flag and the body
    /// stream.
    /// </summary>
    internal sealed class ClientRangeResponse : IDisposable
    {
        internal readonly int StatusCode;
        internal readonly long? ContentLength; internal readonly long? RangeFrom;
        internal readonly long? RangeTo; internal readonly long? RangeTotal;
        internal readonly bool Encoded; internal readonly Stream Body;
        internal readonly string CfRay;
        private readonly IDisposable owner;
        internal ClientRangeResponse(int code,Stream body,long? length,long? from,long? to,long? total,
            bool encoded=false,IDisposable owner=null,string cfRay=null)
        {
            StatusCode=code;Body=body;ContentLength=length;RangeFrom=from;
            RangeTo=to;RangeTotal=total;Encoded=encoded;this.owner=owner;
            // CfRay is kept only when it is 1 to 80 letters, digits or hyphens; anything else
            // becomes null.
            CfRay = cfRay!=null && Regex.IsMatch(cfRay,@"\A[A-Za-z0-9-]{1,80}\z") ? cfRay : null;
        }
        /// <summary>
        /// The body is disposed first, and the owner in finally, so the owner is released even if
        /// disposing the body throws.
        /// </summary>
        public void Dispose() { try { if (Body != null) Body.Dispose(); } finally { if (owner != null) owner.Dispose(); } }
    }
}
