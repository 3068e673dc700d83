/*
 * Turns a folder the user picks into the checked directory of a WowB.exe client, or fails with a
 * LauncherException whose code names the problem. Validate drives the chain: Resolve vets the path
 * text, drive type and folder layout; CheckParents rejects reparse points on ancestors; the
 * executable's PE header and file version are read; and ValidateWriteTrees walks three writable
 * subtrees. IsRunning and BackupConfig only join fixed names onto the folder they get, so they
 * rely on a path that has already been resolved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SeltaLor
{
    /// <summary>
    /// Carries a short code, which is also the exception message, plus an optional Detail such as
    /// the installed version for wrongVersion. Each code thrown in this file has a same-named text
    /// entry in Words.
    /// </summary>
    sealed class LauncherException : Exception
    {
        internal readonly string Code;
        internal readonly string Detail;
        internal LauncherException(string code, string detail = "") : base(code) { Code = code; Detail = detail; }
    }

    static class ClientPaths
    {
        internal static string Resolve(string input)
        {
            // Accepts only drive-letter paths of the form X:\ or X:/ up to 240 characters. UNC
            // paths fail here, and so do drive-relative forms such as C:game, even though they
            // still count as rooted.
            if (string.IsNullOrWhiteSpace(input) || input.Length > 240 || !Path.IsPathRooted(input)
                || input.StartsWith(@"\\", StringComparison.Ordinal) || input.Length < 3 || input[1] != ':'
                || (input[2] != '\\' && input[2] != '/')) {
                throw new LauncherException("unsafePath");
            }
            string path = Path.GetFullPath(input).TrimEnd(Path.DirectorySeparatorChar);
            // A drive root collapses here: D:\ becomes D: after trimming, which has length 2, so a
            // whole drive is never accepted.
            if (path.Length <= 3) throw new LauncherException("unsafePath");
            DriveType drive = new DriveInfo(Path.GetPathRoot(path)).DriveType;
            // Removable, fixed, optical and RAM drives pass; network drives, drives without a root
            // and drives of unknown type do not.
            if (drive == DriveType.Network || drive == DriveType.NoRootDirectory || drive == DriveType.Unknown) throw new LauncherException("unsafePath");
            if (!Directory.Exists(path)) throw new LauncherException("invalidFolder");
            CheckParents(path);
            // If the exe is not directly inside, the _classic_beta_ child is tried, so either that
            // folder or its parent may be picked. The checks below repeat because the path may
            // have changed.
            if (!File.Exists(Path.Combine(path, "WowB.exe")) && File.Exists(Path.Combine(path, "_classic_beta_", "WowB.exe"))) {
                path = Path.Combine(path, "_classic_beta_");
            }
            if (!File.Exists(Path.Combine(path, "WowB.exe"))) throw new LauncherException("invalidFolder");
            CheckParents(path);
            CheckParents(Path.Combine(path, "WowB.exe"));
            return path;
        }

        /// <summary>
        /// Walks from the full path up to the drive root and throws on any existing file or folder
        /// flagged as a reparse point. Names that do not exist yet are skipped, so a file about to
        /// be created is judged by its ancestors. The loop ends when GetDirectoryName returns null
        /// at the root.
        /// </summary>
        internal static void CheckParents(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new LauncherException("unsafePath");
                string parent = Path.GetDirectoryName(current);
                if (parent == current) break;
                current = parent;
            }
        }

        /// <summary>
        /// Depth-first walk with an explicit stack over WTF, Interface and Logs; an absent
        /// subfolder is skipped once its ancestors pass. A reparse point throws before it could be
        /// pushed, so links are never followed. More than 100000 entries in one subtree also
        /// throws, and the counter restarts for each subtree.
        /// </summary>
        internal static void ValidateWriteTrees(string folder)
        {
            string[] roots = { "WTF", "Interface", "Logs" };
            for (int i = 0; i < roots.Length; i++) {
                string root = roots[i];
                string path = Path.Combine(folder, root);
                CheckParents(path);
                if (!Directory.Exists(path)) continue;
                Stack<string> pending = new Stack<string>();
                pending.Push(path);
                int entries = 0;
                while (pending.Count > 0) {
                    foreach (string entry in Directory.EnumerateFileSystemEntries(pending.Pop())) {
                        if (++entries > 100000) throw new LauncherException("unsafePath");
                        FileAttributes attrs = File.GetAttributes(entry);
                        if ((attrs & FileAttributes.ReparsePoint) != 0) throw new LauncherException("unsafePath");
                        if ((attrs & FileAttributes.Directory) != 0) pending.Push(entry);
                    }
                }
            }
        }

        internal static bool VersionMatches(string version)
        {
            // A null version becomes blank after Trim and never matches. Surrounding spaces are
            // ignored, but otherwise the ordinal comparison is exact.
            return string.Equals((version ?? " ").Trim(), Config.ClientVersion, StringComparison.Ordinal);
        }

        internal static string Validate(string input)
        {
            string path = Resolve(input);
            string exe = Path.Combine(path, "WowB.exe");
            if (new FileInfo(exe).Length < 512) throw new LauncherException("invalidFolder");
            using (FileStream stream = File.OpenRead(exe)) using (BinaryReader reader = new BinaryReader(stream)) {
                // These checks follow the PE format: the MZ signature, the header offset stored at
                // byte 60, the PE signature with machine 0x8664 (x64), and optional-header magic
                // 0x20B (PE32+) 24 bytes past that offset.
                if (reader.ReadUInt16() != 0x5A4D) throw new LauncherException("invalidFolder");
                stream.Position = 60;
                int offset = reader.ReadInt32();
                // The offset must leave room for the 26 bytes read from it; in a 1000-byte file it
                // may be at most 974.
                if (offset < 0x40 || offset > stream.Length - 26) throw new LauncherException("invalidFolder");
                stream.Position = offset;
                if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664) throw new LauncherException("invalidFolder");
                stream.Position = offset + 24;
                if (reader.ReadUInt16() != 0x20B) throw new LauncherException("invalidFolder");
            }
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
            if (!VersionMatches(info.FileVersion)) throw new LauncherException("wrongVersion", string.IsNullOrEmpty(info.FileVersion) ? "—" : info.FileVersion);
            ValidateWriteTrees(path);
            return path;
        }

        internal static bool IsRunning(string folder)
        {
            string exe = Path.Combine(folder, "WowB.exe");
            foreach (Process process in Process.GetProcessesByName("WowB")) {
                using (process) {
                    try {
                        // Matches the full executable path case-insensitively against the folder
                        // as passed in. Any failure to read a process's module, such as access
                        // denial or a process that has exited, ends the scan with alreadyRunning.
                        if (string.Equals(Path.GetFullPath(process.MainModule.FileName), exe, StringComparison.OrdinalIgnoreCase)) return true;
                    } catch { throw new LauncherException("alreadyRunning"); }
                }
            }
            return false;
        }

        internal static void BackupConfig(string folder)
        {
            string config = Path.Combine(folder, "WTF", "ForeverLauncher.wtf");
            string backup = config + ".caldano-backup";
            // Copies the config only once: an existing backup is never overwritten, and the
            // ancestors of the backup path are checked for reparse points before the copy.
            if (File.Exists(config) && !File.Exists(backup)) {
                CheckParents(backup);
                File.Copy(config, backup, false);
            }
        }
    }
}
