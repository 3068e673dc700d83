using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace SeltaLor
{
    /// <summary>
    /// File and hash rules shared by the catalog, the downloader, the finalizer and the diagnostic
    /// log. Every refusal is a ClientDownloadException with one of the short codes.
    /// </summary>
    internal static class DownloadSafety
    {
        /// <summary>
        /// The launcher's path limit, the same one ClientPaths.Resolve applies to the game folder.
        /// </summary>
        internal const int MaximumPathLength = 240;
        const int MaximumTreeEntries = 100000;

        /// <summary>
        /// Uppercase hex SHA-256, the form every pin and chunk hash is compared in.
        /// </summary>
        internal static string Hash(byte[] bytes) { return Config.Hash(bytes); }

        /// <summary>
        /// Exactly 64 hex digits, in either case.
        /// </summary>
        internal static bool ValidHash(string value)
        {
            return value != null && Regex.IsMatch(value, @"\A[0-9A-Fa-f]{64}\z");
        }

        /// <summary>
        /// Hashes exactly bytes bytes from offset; a stream that ends sooner is stage_truncated.
        /// </summary>
        internal static string HashRange(Stream stream, long offset, long bytes, byte[] buffer,
            CancellationToken cancellation)
        {
            using (SHA256 sha = SHA256.Create())
            {
                stream.Position = offset;
                long remaining = bytes;
                while (remaining > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read <= 0) throw new ClientDownloadException("stage_truncated");
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    remaining -= read;
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }

        internal static byte[] ReadExactly(Stream stream, int count)
        {
            var bytes = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(bytes, done, count - done);
                if (read <= 0) throw new ClientDownloadException("stage_truncated");
                done += read;
            }
            return bytes;
        }

        /// <summary>
        /// A manifest or finalizer path: relative, forward slashes only, and no empty, "." or ".."
        /// segment, drive, colon or backslash.
        /// </summary>
        internal static void ValidateRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0 ||
                path.Split('/').Any(part => part.Length == 0 || part == "." || part == ".."))
                throw new ClientDownloadException("unsafe_path");
        }

        /// <summary>
        /// The full path of a validated relative path under root; a result outside root is
        /// unsafe_path.
        /// </summary>
        internal static string ChildPath(string root, string relative)
        {
            ValidateRelativePath(relative);
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string path = Path.GetFullPath(Path.Combine(fullRoot,
                relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new ClientDownloadException("unsafe_path");
            CheckLength(path);
            return path;
        }

        /// <summary>
        /// The full path of a rooted local folder the user chose; a UNC or relative path is
        /// unsafe_parent.
        /// </summary>
        internal static string LocalDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
                path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) ||
                (Path.DirectorySeparatorChar == '\\' && (path.Length < 3 || path[1] != ':')))
                throw new ClientDownloadException("unsafe_parent");
            string full = Path.GetFullPath(path);
            if (full.Length > Path.GetPathRoot(full).Length) full = full.TrimEnd(Path.DirectorySeparatorChar);
            CheckLength(full);
            return full;
        }

        internal static void CheckLength(string path)
        {
            if (path == null || path.Length > MaximumPathLength) throw new ClientDownloadException("path_too_long");
        }

        /// <summary>
        /// Walks from the path up to its root. An existing element that is a reparse point (a
        /// symbolic link under Mono) is reparse_path, one that can't be inspected is path_access,
        /// and missing elements are skipped.
        /// </summary>
        internal static void RejectReparseParents(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if (IsReparsePoint(current)) throw new ClientDownloadException("reparse_path");
                string parent = Path.GetDirectoryName(current);
                if (parent == null || parent == current) break;
                current = parent;
            }
        }

        static bool IsReparsePoint(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (Exception error) { throw new ClientDownloadException("path_access", error); }
        }

        /// <summary>
        /// Opens the file only after its parents are checked, and never through a link at the path
        /// itself.
        /// </summary>
        internal static FileStream OpenFile(string path, FileMode mode, FileAccess access)
        {
            string full = Path.GetFullPath(path);
            CheckLength(full);
            RejectReparseParents(Path.GetDirectoryName(full));
            if (IsReparsePoint(full)) throw new ClientDownloadException("unsafe_file_link");
            return new FileStream(full, mode, access, FileShare.Read);
        }

        /// <summary>
        /// Moves a file without ever replacing an existing target.
        /// </summary>
        internal static void MoveFile(string from, string to)
        {
            using (OpenFile(from, FileMode.Open, FileAccess.Read)) { }
            RejectReparseParents(to);
            CheckLength(Path.GetFullPath(to));
            if (File.Exists(to) || Directory.Exists(to)) throw new ClientDownloadException("stage_path_collision");
            File.Move(from, to);
        }

        /// <summary>
        /// The staged tree may hold only the allowed files and the folders that lead to them, with
        /// no links and a bounded number of entries.
        /// </summary>
        internal static void VerifyTreeMembership(string root, IEnumerable<string> allowedPaths)
        {
            var files = new HashSet<string>(allowedPaths, StringComparer.OrdinalIgnoreCase);
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
                for (int slash = file.IndexOf('/'); slash >= 0; slash = file.IndexOf('/', slash + 1))
                    folders.Add(file.Substring(0, slash));
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            RejectReparseParents(fullRoot);
            var pending = new Stack<string>();
            pending.Push(fullRoot);
            int entries = 0;
            while (pending.Count > 0)
            {
                foreach (string entry in Directory.EnumerateFileSystemEntries(pending.Pop()))
                {
                    if (++entries > MaximumTreeEntries) throw new ClientDownloadException("stage_tree_limit");
                    FileAttributes attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new ClientDownloadException("reparse_path");
                    string relative = entry.Substring(fullRoot.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        if (!folders.Contains(relative)) throw new ClientDownloadException("stage_unexpected_directory");
                        pending.Push(entry);
                    }
                    else if (!files.Contains(relative)) throw new ClientDownloadException("stage_unexpected_file");
                }
            }
        }
    }
}
