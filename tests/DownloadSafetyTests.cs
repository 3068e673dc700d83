/*
 * Exercises the DownloadSafety guards on real temporary folders: path validation, refusal of
 * symbolic links from the parent chain down to the file, membership checks on a staged tree with
 * moves that never replace, and exact-length reads and hashes. Each refusal is checked through its
 * error code via Support.Code.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SeltaLor
{
    public class DownloadSafetyTests
    {
        /// <summary>
        /// Creates a symbolic link with the ln tool and waits for it, so the link exists before the
        /// next assertion.
        /// </summary>
        static void Link(string target, string link)
        {
            using (var process = Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")) process.WaitForExit();
        }

        [Fact]
        public void Relative_paths_stay_relative_and_inside_their_root()
        {
            // Each entry breaks one rule: a parent step, a dot segment, a backslash, a rooted or
            // drive path, an empty segment, a trailing slash, or nothing at all.
            foreach (var path in new[] { "../a", "a/../b", "a/./b", "a\\b", "/a", "C:/a", "a//b", "a/", "" })
                Assert.Equal("unsafe_path", Support.Code(() => DownloadSafety.ValidateRelativePath(path)));
            string root = Support.NewFolder();
            Assert.Equal(Path.Combine(root, "Data", "data", "data.000"), DownloadSafety.ChildPath(root, "Data/data/data.000"));
            Assert.Equal("unsafe_path", Support.Code(() => DownloadSafety.ChildPath(root, "..")));
            Assert.Equal("path_too_long", Support.Code(() => DownloadSafety.ChildPath(root, new string('a', 240))));
            Assert.Equal("unsafe_parent", Support.Code(() => DownloadSafety.LocalDirectory("Games")));
            // A trailing slash is trimmed, so the same absolute folder comes back.
            Assert.Equal(root, DownloadSafety.LocalDirectory(root + "/"));
        }

        [Fact]
        public void Links_are_refused_in_the_parent_chain_and_at_the_file()
        {
            string root = Support.NewFolder(), real = Path.Combine(root, "real"), linked = Path.Combine(root, "linked");
            Directory.CreateDirectory(real);
            File.WriteAllText(Path.Combine(real, "file"), "x");
            Link(real, linked);
            Link(Path.Combine(real, "file"), Path.Combine(real, "file-link"));
            // The link is in the parent chain, so the path is refused even though the parts below
            // it do not exist.
            Assert.Equal("reparse_path", Support.Code(() => DownloadSafety.RejectReparseParents(Path.Combine(linked, "missing", "file"))));
            Assert.Equal("reparse_path", Support.Code(() => DownloadSafety.OpenFile(Path.Combine(linked, "file"), FileMode.Open, FileAccess.Read)));
            Assert.Equal("unsafe_file_link", Support.Code(() => DownloadSafety.OpenFile(Path.Combine(real, "file-link"), FileMode.Open, FileAccess.Read)));
            // The same missing tail under a real folder passes, so missing parts alone are no
            // reason to refuse.
            DownloadSafety.RejectReparseParents(Path.Combine(real, "missing", "file"));
        }

        [Fact]
        public void A_staged_tree_holds_only_the_allowed_files_and_moves_never_replace()
        {
            string root = Support.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "Data", "data"));
            File.WriteAllText(Path.Combine(root, "Data", "data", "data.000"), "x");
            var allowed = new[] { "Data/data/data.000", "_caldano/state.json" };
            // The absent state file does not fail the check; only entries outside the list do.
            DownloadSafety.VerifyTreeMembership(root, allowed);
            File.WriteAllText(Path.Combine(root, "Data", "extra"), "x");
            Assert.Equal("stage_unexpected_file", Support.Code(() => DownloadSafety.VerifyTreeMembership(root, allowed)));
            File.Delete(Path.Combine(root, "Data", "extra"));
            Directory.CreateDirectory(Path.Combine(root, "Data", "data", "sub"));
            Assert.Equal("stage_unexpected_directory", Support.Code(() => DownloadSafety.VerifyTreeMembership(root, allowed)));
            File.WriteAllText(Path.Combine(root, "other"), "y");
            // The target already exists, so the move is refused and the target keeps its content
            // "x".
            Assert.Equal("stage_path_collision", Support.Code(() => DownloadSafety.MoveFile(Path.Combine(root, "other"), Path.Combine(root, "Data", "data", "data.000"))));
            Assert.Equal("x", File.ReadAllText(Path.Combine(root, "Data", "data", "data.000")));
        }

        [Fact]
        public void Short_streams_are_truncated_stages()
        {
            var stream = new MemoryStream(new byte[100]);
            // 40 bytes from offset 60 of a 100-byte zero stream, read through a 16-byte buffer,
            // hash the same as 40 zero bytes.
            Assert.Equal(DownloadSafety.Hash(new byte[40]), DownloadSafety.HashRange(stream, 60, 40, new byte[16], CancellationToken.None));
            // Offset 50 plus 60 bytes needs 110 bytes, but the stream holds only 100.
            Assert.Equal("stage_truncated", Support.Code(() => DownloadSafety.HashRange(stream, 50, 60, new byte[16], CancellationToken.None)));
            stream.Position = 90;
            // From position 90 only 10 of the 11 requested bytes remain.
            Assert.Equal("stage_truncated", Support.Code(() => DownloadSafety.ReadExactly(stream, 11)));
        }
    }
}
