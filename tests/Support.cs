/*
 * Shared helpers for the tests. They find the built assembly and the repository, make temp
 * folders, run the launcher under Mono, read JSON as dynamic, and build manifest wire objects with
 * per-chunk hashes. Manifests made by Wire are serialized to JSON bytes and passed to
 * ClientManifest.ParseForTests together with the hash of those exact bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace SeltaLor
{
    static class Support
    {
        /// <summary>
        /// The launcher under test is the assembly that defines Config; Run starts that file.
        /// </summary>
        internal static string Exe { get { return typeof(Config).Assembly.Location; } }
        /// <summary>
        /// The repository root is taken as four levels above the assembly's folder; the stubs
        /// folder is found from there.
        /// </summary>
        internal static string Repository { get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Exe), "..", "..", "..", "..")); } }

        internal static string NewFolder()
        {
            // A 12-character hex slice of a GUID keeps the folder name short. The folder is
            // created here and never deleted.
            string path = Path.Combine(Path.GetTempPath(), "seltalor-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Runs the built launcher under Mono, as a user starts it, and returns its exit code and
        /// standard error.
        /// </summary>
        internal static Tuple<int, string> Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so that paths with spaces reach the
            // launcher as one argument.
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Standard error is read fully before standard output is drained and thrown away;
                // only standard error is returned.
                string error = process.StandardError.ReadToEnd();
                process.StandardOutput.ReadToEnd();
                // A launcher still running after 240 seconds fails the test.
                Assert.True(process.WaitForExit(240000), "launcher did not exit");
                return Tuple.Create(process.ExitCode, error);
            }
        }

        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and arrays
        /// into object[]; dynamic lets the tests index into them directly.
        /// </summary>
        internal static dynamic Json(string path) { return new JavaScriptSerializer().DeserializeObject(System.IO.File.ReadAllText(path)); }

        /// <summary>
        /// Assert.Throws needs exactly ClientDownloadException, not a subclass, and returns it so
        /// its Code can be read.
        /// </summary>
        internal static string Code(Action action) { return Assert.Throws<ClientDownloadException>(action).Code; }

        internal static ClientManifest.FileWire File(string path, byte[] data, long chunkSize, params string[] locales)
        {
            // The chunk count is length divided by chunkSize, rounded up. For example, 10 bytes at
            // chunkSize 4 gives (10+3)/4 = 3 chunks at offsets 0, 4 and 8, of 4, 4 and 2 bytes.
            // Empty data gives no chunks.
            var chunks = Enumerable.Range(0, (int)((data.Length + chunkSize - 1) / chunkSize)).Select(i =>
            {
                var part = data.Skip((int)(i * chunkSize)).Take((int)chunkSize).ToArray();
                return new ClientManifest.ChunkWire { offset = i * chunkSize, bytes = part.Length, sha256 = DownloadSafety.Hash(part) };
            }).ToArray();
            return new ClientManifest.FileWire { path = path, bytes = data.Length, sha256 = DownloadSafety.Hash(data), requiredForLocales = locales, chunks = chunks };
        }

        internal static ClientManifest.ManifestWire Wire(long chunkSize, params ClientManifest.FileWire[] files)
        {
            // Every manifest starts with the client executable entry; its path and hash also fill
            // clientExePath and clientExeSha256.
            var exe = File("_classic_beta_/WowB.exe", Encoding.ASCII.GetBytes("stand-in client"), chunkSize);
            // Both locales are marked as text and speech verified, and each uses its id as its
            // native name.
            return new ClientManifest.ManifestWire
            {
                schema = 1, packageId = "CALDANO-Test", clientBuild = "1.60.1.70450", clientExePath = exe.path, clientExeSha256 = exe.sha256,
                chunkSize = chunkSize, files = new[] { exe }.Concat(files).ToArray(),
                locales = new[] { "enUS", "ruRU" }.Select(id => new ClientManifest.LocaleWire { id = id, nativeName = id, textVerified = true, speechVerified = true }).ToArray()
            };
        }

        internal static ClientManifest Parse(ClientManifest.ManifestWire wire)
        {
            var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(wire));
            // The hash is taken over the exact serialized bytes, so it matches what ParseForTests
            // receives.
            return ClientManifest.ParseForTests(bytes, DownloadSafety.Hash(bytes));
        }
    }
}
