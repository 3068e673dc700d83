/*
 * Records download diagnostics as JSON lines built from normalized values.
 * DownloadDiagnosticSafety reduces strings to an allow-listed code, phase or source, a 64-digit
 * hex hash, a version pattern, a checked relative path, or a fixed default.
 * DownloadFailureClassifier turns an exception chain into one of those codes and a code into a
 * short display code. DownloadDiagnosticLog owns one session: it appends each entry to one of
 * three rotating files, keeps the newest lines in memory for copying, and at construction prunes
 * files from older sessions. All its mutable state is guarded by one lock, and a file error
 * switches it to memory-only recording.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SeltaLor
{
    internal static class DownloadDiagnosticSafety
    {
        /// <summary>
        /// Allow-list used by Code(); catalog_error is also accepted there although it is not in
        /// this set.
        /// </summary>
        private static readonly HashSet<string> Codes = new HashSet<string>(StringComparer.Ordinal)
        {
            "request_started", "request_completed", "source_fallback", "download_cancelled",
            "session_started", "catalog_loading", "catalog_ready", "catalog_unpublished",
            "catalog_client_build", "log_unavailable", "diagnostic_copied", "paused",
            "complete", "progress", "cancelled", "dns", "tls", "connect", "network_timeout",
            "network_stall", "network_closed", "network_read", "network", "http_status",
            "http_response", "http_range", "http_length", "http_oversized", "http_truncated",
            "chunk_hash", "file_hash", "disk_space", "folder_access", "download_io",
            "unknown_error", "ambiguous_stage", "download_already_running", "download_source",
            "finalizer_layout", "finalizer_path_collision", "finalizer_paths",
            "finalizer_required", "finalizer_unauthorized_change", "manifest_casc_map",
            "manifest_chunk", "manifest_chunk_coverage", "manifest_client_exe",
            "manifest_contract", "manifest_file", "manifest_file_locale", "manifest_hash",
            "manifest_json", "manifest_layout", "manifest_limits", "manifest_locale",
            "manifest_overflow", "manifest_path_collision", "manifest_size_or_pin",
            "parent_missing", "path_access", "path_too_long", "reparse_path",
            "selection_locale", "selection_overflow", "selection_primary",
            "selection_required", "stage_changed", "stage_chunk_offset",
            "stage_identity", "stage_not_directory", "stage_path_collision",
            "stage_tree_limit", "stage_truncated", "stage_unexpected_directory",
            "stage_unexpected_file", "target_exists", "unsafe_file_handle",
            "unsafe_file_link", "unsafe_parent", "unsafe_path", "user_agent"
        };
        private static readonly HashSet<string> Phases = new HashSet<string>(StringComparer.Ordinal)
        {
            "request", "response", "retry", "source_switch", "error", "starting",
            "preparing", "checking", "downloading", "verifying", "committing",
            "complete", "cancelled", "catalog", "paused"
        };

        /// <summary>
        /// Listed values come back unchanged; anything else, including null, becomes unknown_error.
        /// </summary>
        internal static string Code(string value)
        {
            return value == "catalog_error" || (value != null && Codes.Contains(value))
                ? value : "unknown_error";
        }
        /// <summary>
        /// Unlisted or null phases collapse to error, so the phase field always holds a known
        /// value.
        /// </summary>
        internal static string Phase(string value)
        { return value != null && Phases.Contains(value) ? value : "error"; }
        internal static string Source(string value)
        { return value == "primary" || value == "mirror" ? value : ""; }
        /// <summary>
        /// Maps a source id to a fixed host name; anything other than primary or mirror gives an
        /// empty string, so the host field never takes a caller-supplied host.
        /// </summary>
        internal static string Host(string source)
        { return source == "primary" ? "caldano.party"
                : source == "mirror" ? "download.caldano.party" : ""; }
        /// <summary>
        /// Accepts exactly 64 hex digits and upper-cases them; \A and \z anchor the whole string,
        /// so a value with a trailing newline or 63 digits returns empty.
        /// </summary>
        internal static string Hash(string value)
        { return value != null && Regex.IsMatch(value, @"\A[A-Fa-f0-9]{64}\z")
                ? value.ToUpperInvariant() : ""; }
        internal static string Version(string value)
        {
            // Example: 1.2.3 and 10.0.1-beta.2 pass unchanged, while 1.2 or 12345.0.0 become
            // unknown.
            return value != null && Regex.IsMatch(
                value, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}(?:-[A-Za-z0-9.-]{1,40})?\z")
                ? value : "unknown";
        }
        /// <summary>
        /// Accepts only relative forward-slash paths of at most 220 characters whose segments are
        /// non-empty, not . or .., and made of letters, digits, dot, underscore and hyphen; e.g.
        /// Data/a.bin passes, while a//b, ../x and C:/x return empty.
        /// </summary>
        internal static string PublicPath(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 220
                || value.StartsWith("/", StringComparison.Ordinal)
                || value.Contains("\\") || value.Contains(":")) { return ""; }
            string[] parts = value.Split('/');
            return parts.All(x => x.Length > 0 && x != "." && x != ".."
                && Regex.IsMatch(x, @"\A[A-Za-z0-9._-]+\z")) ? value : "";
        }
    }

    internal static class DiagnosticEnumerableCompatibility
    {
        /// <summary>
        /// Lazily yields every item of values and then last; Prune uses it to add the current
        /// session to the list of sessions to keep.
        /// </summary>
        internal static IEnumerable<T> AppendCompat<T>(this IEnumerable<T> values, T last)
        {
            foreach (T value in values) { yield return value; }
            yield return last;
        }
    }

    internal static class DownloadFailureClassifier
    {
        /// <summary>
        /// Walks the exception and its inner exceptions, at most ten in all, and returns the first
        /// specific match. HttpRequestException and IOException without a disk-full code only set
        /// flags, so a more specific inner cause wins; with no match the flags pick network, then
        /// download_io, then unknown_error.
        /// </summary>
        internal static string Classify(Exception error, bool userCanceled = false)
        {
            if (userCanceled) { return "download_cancelled"; }
            Exception current = error;
            int depth = 0;
            bool io = false;
            bool networkBoundary = false;
            while (current != null && depth++ < 10)
            {
                WebException web = current as WebException;
                if (web != null)
                {
                    // WebException statuses not listed here fall through to the type checks below
                    // and then to the inner exception.
                    switch (web.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            return "dns";
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure:
                            return "tls";
                        case WebExceptionStatus.Timeout: return "network_timeout";
                        case WebExceptionStatus.ConnectFailure: return "connect";
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.KeepAliveFailure: return "network_closed";
                    }
                }
                SocketException socket = current as SocketException;
                if (socket != null)
                {
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.HostNotFound:
                        case SocketError.TryAgain:
                        case SocketError.NoRecovery:
                        case SocketError.NoData: return "dns";
                        case SocketError.TimedOut: return "network_timeout";
                        case SocketError.NetworkUnreachable:
                        case SocketError.ConnectionRefused:
                        case SocketError.HostUnreachable: return "connect";
                        case SocketError.ConnectionAborted:
                        case SocketError.ConnectionReset:
                        case SocketError.Shutdown: return "network_closed";
                    }
                }
                if (current is AuthenticationException) { return "tls"; }
                if (current is UnauthorizedAccessException) { return "folder_access"; }
                if (current is IOException)
                {
                    io = true;
                    // The low 16 bits of HResult hold the Win32 error; 112 and 39 are reported as
                    // disk_space, e.g. HResult 0x80070070 & 0xFFFF = 0x70 = 112.
                    if ((current.HResult & 0xFFFF) == 112 || (current.HResult & 0xFFFF) == 39)
                    { return "disk_space"; }
                }
                if (current is HttpRequestException) { networkBoundary = true; }
                // User cancellation is reported only through userCanceled, so a cancellation
                // exception found in the chain is classified as network_timeout.
                if (current is OperationCanceledException) { return "network_timeout"; }
                if (current is ObjectDisposedException) { return "network_closed"; }
                current = current.InnerException;
            }
            return networkBoundary ? "network" : io ? "download_io" : "unknown_error";
        }

        /// <summary>
        /// Normalizes the code first, so an unlisted code becomes unknown_error and ends as
        /// D-DOWNLOAD. Example: http_status with 404 gives D-HTTP-404, without a status D-HTTP.
        /// </summary>
        internal static string ShortCode(string code, int? status = null)
        {
            string value = DownloadDiagnosticSafety.Code(code);
            if (value == "http_status")
            { return "D-HTTP" + (status.HasValue ? "-" + status.Value.ToString(
                CultureInfo.InvariantCulture) : ""); }
            // Prefix checks run before the switch so every manifest_ and catalog_ code collapses
            // to one of three codes, e.g. catalog_error to D-CATALOG.
            if (value.StartsWith("manifest_", StringComparison.Ordinal)
                || value.StartsWith("catalog_", StringComparison.Ordinal))
            { return value == "catalog_unpublished" ? "D-CATALOG-OFF"
                    : value == "manifest_hash" ? "D-CATALOG-HASH" : "D-CATALOG"; }
            switch (value)
            {
                case "dns": return "D-DNS";
                case "tls": return "D-TLS";
                case "connect": return "D-CONNECT";
                case "network_timeout":
                case "network_stall": return "D-TIMEOUT";
                case "disk_space": return "D-DISK";
                case "target_exists": return "D-EXISTS";
                case "chunk_hash":
                case "file_hash": return "D-HASH";
                case "download_cancelled":
                case "cancelled": return "D-PAUSED";
                case "folder_access":
                case "path_access":
                case "parent_missing":
                case "unsafe_parent":
                case "unsafe_path":
                case "reparse_path":
                case "path_too_long":
                case "unsafe_file_link":
                case "unsafe_file_handle": return "D-FOLDER";
                default:
                    // Remaining network codes (network_closed, network_read, network) share
                    // D-NETWORK; network_timeout and network_stall were matched above.
                    if (value.StartsWith("network", StringComparison.Ordinal)) { return "D-NETWORK"; }
                    if (value.StartsWith("http_", StringComparison.Ordinal)) { return "D-RESPONSE"; }
                    if (value.StartsWith("stage_", StringComparison.Ordinal)) { return "D-RESUME"; }
                    return "D-DOWNLOAD";
            }
        }
    }

    internal sealed class DownloadDiagnosticLog
    {
        /// <summary>
        /// 128 KiB per file, three rotating parts per session, four sessions kept by Prune, and 32
        /// KiB of recent lines held in memory.
        /// </summary>
        private const int DefaultFileLimit = 128 * 1024;
        private const int PartCount = 3, SessionCount = 4;
        private const int MemoryLimit = 32 * 1024;
        /// <summary>
        /// Matches only files this class names: a session id of a UTC timestamp plus 12 hex digits,
        /// and a part index from 0 to 2; other files in the folder are left alone by Prune.
        /// </summary>
        private static readonly Regex FileName = new Regex(
            @"\Adownload-([0-9]{8}T[0-9]{6}Z-[a-f0-9]{12})-([0-2])\.jsonl\z",
            RegexOptions.CultureInvariant);
        private readonly object gate = new object();
        private readonly string directory, version, session;
        private readonly int fileLimit;
        private readonly Queue<string> recent = new Queue<string>();
        private readonly HashSet<string> publicPaths = new HashSet<string>(StringComparer.Ordinal);
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// part is the index of the file being written; memoryBytes is the UTF-8 size of the lines
        /// in recent.
        /// </summary>
        private int part, memoryBytes;
        private long sequence, lastProgress;
        /// <summary>
        /// Once true, file writes stop for the life of the object while lines still go to the
        /// in-memory queue.
        /// </summary>
        private bool failed;
        /// <summary>
        /// lastPhase and lastProgress drive the two-second throttle in Progress.
        /// </summary>
        private string manifestHash = "", lastPhase = "";

        internal DownloadDiagnosticLog(string directory, string launcherVersion,
            int maximumFileBytes = DefaultFileLimit)
        {
            this.directory = Path.GetFullPath(directory);
            version = DownloadDiagnosticSafety.Version(launcherVersion);
            // Clamps the per-file limit to 4096..131072 bytes; e.g. 1000 becomes 4096 and
            // 1,000,000 becomes 131072.
            fileLimit = Math.Max(4096, Math.Min(DefaultFileLimit, maximumFileBytes));
            // The session id is a UTC timestamp followed by the first 12 hex digits of a new GUID,
            // matching the FileName pattern so Prune recognizes and keeps this session's files.
            session = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'",
                CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            try
            {
                // RejectReparseParents runs both before and after CreateDirectory so the check
                // also covers the directory as created; any failure here sets failed instead of
                // throwing.
                DownloadSafety.RejectReparseParents(this.directory);
                Directory.CreateDirectory(this.directory);
                DownloadSafety.RejectReparseParents(this.directory);
                Prune();
            }
            catch { failed = true; }
            // Recorded even when failed is set, so the in-memory buffer always opens with
            // session_started.
            Record(new ClientDownloadDiagnosticEntry("session_started", "starting", "", "", 0, null, null));
        }

        /// <summary>
        /// Returns null if construction throws, for example while resolving the path, so callers
        /// must handle a missing log.
        /// </summary>
        internal static DownloadDiagnosticLog CreateDefault(string version)
        {
            try
            {
                return new DownloadDiagnosticLog(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CALDANO.Party", "logs"), version);
            }
            catch { return null; }
        }
        internal string SessionId { get { return session; } }
        /// <summary>
        /// True only while no file operation has failed and the current part file exists.
        /// </summary>
        internal bool Available { get { lock (gate) { return !failed && File.Exists(CurrentPath); } } }
        internal string CurrentPath
        {
            // Changes when Append rotates part, so callers must not cache the path.
            get { return Path.Combine(directory, "download-" + session + "-" + part + ".jsonl"); }
        }
        /// <summary>
        /// Stores the normalized manifest hash for every later entry and rebuilds the set of known
        /// paths; Append writes a path only if it is in this set, so other paths are logged as
        /// empty.
        /// </summary>
        internal void SetCatalog(string hash, IEnumerable<string> paths)
        {
            lock (gate)
            {
                manifestHash = DownloadDiagnosticSafety.Hash(hash);
                publicPaths.Clear();
                if (paths != null)
                {
                    foreach (string value in paths)
                    {
                        string safe = DownloadDiagnosticSafety.PublicPath(value);
                        if (safe.Length > 0) { publicPaths.Add(safe); }
                    }
                }
            }
        }
        internal void Record(ClientDownloadDiagnosticEntry entry)
        {
            // Plain entries carry zero byte counts and no path.
            if (entry != null) { Append(entry, 0, 0, 0, ""); }
        }
        /// <summary>
        /// Drops an update when the phase equals the previous one and under two seconds have
        /// passed; e.g. two downloading updates 0.5 s apart log once, but a switch to verifying
        /// logs at once. The first call always logs because Phase never returns the initial empty
        /// string.
        /// </summary>
        internal void Progress(string phase, long completed, long total, long transferred,
            string publicPath)
        {
            string safe = DownloadDiagnosticSafety.Phase(phase);
            lock (gate)
            {
                long now = Stopwatch.GetTimestamp();
                if (safe == lastPhase
                    && (now - lastProgress) / (double)Stopwatch.Frequency < 2.0) { return; }
                lastProgress = now;
                lastPhase = safe;
                Append(new ClientDownloadDiagnosticEntry("progress", safe, "", "", 0, null, null),
                    completed, total, transferred, publicPath);
            }
        }
        private void Append(ClientDownloadDiagnosticEntry entry, long completed, long total,
            long transferred, string publicPath)
        {
            // The lock is re-entrant, so Progress can call Append while already holding gate.
            lock (gate)
            {
                // A null path is treated as empty; only paths registered by SetCatalog are
                // written.
                string pathValue = publicPaths.Contains(publicPath ?? "") ? publicPath : "";
                Dictionary<string, object> fields = new Dictionary<string, object>
                {
                    { "schema", 1 },
                    { "timestampUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                    { "session", session },
                    { "sequence", ++sequence }, { "launcherVersion", version },
                    { "manifestSha256", manifestHash }, { "phase", entry.Phase },
                    { "code", entry.Code }, { "sourceId", entry.SourceId },
                    { "host", DownloadDiagnosticSafety.Host(entry.SourceId) },
                    { "objectSha256", entry.ObjectSha256 }, { "attempt", entry.Attempt },
                    { "httpStatus", entry.HttpStatus }, { "cfRay", entry.CfRay },
                    { "publicPath", pathValue }, { "completedBytes", Math.Max(0L, completed) },
                    { "totalBytes", Math.Max(0L, total) },
                    { "networkBytes", Math.Max(0L, transferred) }
                };
                // Byte counts were clamped to zero or more above, so negative inputs never reach
                // the log.
                string line = json.Serialize(fields) + "\n";
                byte[] data = Encoding.UTF8.GetBytes(line);
                recent.Enqueue(line);
                memoryBytes += data.Length;
                // Evicts the oldest lines until the total is within 32 KiB, but keeps the newest
                // line even if it alone is larger.
                while (memoryBytes > MemoryLimit && recent.Count > 1)
                { memoryBytes -= Encoding.UTF8.GetByteCount(recent.Dequeue()); }
                // The memory queue is updated before this check so CopyText keeps working after
                // file logging has failed.
                if (failed) { return; }
                try
                {
                    DownloadSafety.RejectReparseParents(directory);
                    string path = CurrentPath;
                    bool reset = false;
                    using (FileStream existing = DownloadSafety.OpenFile(path, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite))
                    {
                        // If the line would push the part over fileLimit, move to the next part
                        // (0→1→2→0) and truncate it; e.g. 100 bytes onto a 131,000-byte part with
                        // a 131072 limit rotates.
                        if (existing.Length + data.Length > fileLimit)
                        { part = (part + 1) % PartCount; reset = true; }
                    }
                    // CurrentPath is read again because it names the new part when reset is true.
                    using (FileStream stream = DownloadSafety.OpenFile(CurrentPath, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite))
                    {
                        if (reset) { stream.SetLength(0); }
                        stream.Position = stream.Length;
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                    }
                }
                catch { failed = true; }
            }
        }
        /// <summary>
        /// Keeps the current session plus the three newest other session ids in ordinal order,
        /// which for this timestamp prefix is chronological. Other matching files are deleted
        /// unless larger than DefaultFileLimit, and any error on a file skips only that file.
        /// </summary>
        private void Prune()
        {
            var parsed = Directory.GetFiles(directory, "download-*.jsonl").Select(path =>
                new { Path = path, Match = FileName.Match(Path.GetFileName(path)) })
                .Where(x => x.Match.Success).ToArray();
            string[] keep = parsed.Select(x => x.Match.Groups[1].Value).Where(x => x != session)
                .Distinct(StringComparer.Ordinal).OrderByDescending(x => x, StringComparer.Ordinal)
                .Take(SessionCount - 1).AppendCompat(session).ToArray();
            foreach (var entry in parsed)
            {
                if (!keep.Contains(entry.Match.Groups[1].Value, StringComparer.Ordinal))
                {
                    try
                    {
                        using (FileStream stream = DownloadSafety.OpenFile(entry.Path, FileMode.Open,
                            FileAccess.Read)) { if (stream.Length > DefaultFileLimit) { continue; } }
                        File.Delete(entry.Path);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Returns the buffered lines, each ending in a newline, even after file logging has
        /// failed.
        /// </summary>
        internal string CopyText()
        {
            lock (gate) { return string.Concat(recent); }
        }
        /// <summary>
        /// False when file logging has failed, the current part cannot be opened, or it is larger
        /// than fileLimit.
        /// </summary>
        internal bool CanOpen()
        {
            lock (gate)
            {
                if (failed) { return false; }
                try
                {
                    using (FileStream stream = DownloadSafety.OpenFile(CurrentPath,
                        FileMode.Open, FileAccess.Read))
                    { return stream.Length <= fileLimit; }
                }
                catch { return false; }
            }
        }
    }
}
