/*
 * Runs ClientDownloader end to end against an in-memory transport, so each test can script the
 * answer to any numbered request and then check the installed bytes, the order and hosts of
 * requests, and the diagnostics. The catalog holds one 150-byte file cut into 64-byte chunks (64,
 * 64 and 22 bytes) plus the client executable in one chunk, so an install with no failures makes
 * four requests. Each test instance has its own parent folder and diagnostic list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SeltaLor
{
    /// <summary>
    /// The downloader's retry, source and range rules, through a transport that serves the chunks
    /// of a small catalog and can answer a chosen request wrongly.
    /// </summary>
    public class DownloaderTests
    {
        /// <summary>
        /// For these 150 positions each byte i*7 wraps to a distinct value, so a range taken from
        /// the wrong offset changes the content.
        /// </summary>
        static readonly byte[] Data = Enumerable.Range(0, 150).Select(i => (byte)(i * 7)).ToArray();
        readonly ClientManifest manifest = Support.Parse(Support.Wire(64, Support.File("Data/data.000", Data, 64)));
        readonly string parent = Support.NewFolder();
        readonly List<ClientDownloadDiagnosticEntry> diagnostics = new List<ClientDownloadDiagnosticEntry>();

        sealed class Transport : IClientChunkTransport
        {
            /// <summary>
            /// Chunk bodies are keyed by lowercase SHA-256, which OpenAsync reads from the last
            /// segment of the request URI.
            /// </summary>
            readonly Dictionary<string, byte[]> objects = new Dictionary<string, byte[]>();
            internal readonly List<Tuple<string, string, long>> Requests = new List<Tuple<string, string, long>>();
            /// <summary>
            /// Returning null keeps the default answer: the whole chunk from the requested offset
            /// to its end.
            /// </summary>
            internal Func<int, byte[], long, ClientRangeResponse> Answer = (number, data, offset) => null;
            internal Transport(ClientManifest manifest)
            {
                foreach (var file in manifest.Files)
                {
                    var bytes = file.Path == "Data/data.000" ? Data : System.Text.Encoding.ASCII.GetBytes("stand-in client");
                    foreach (var chunk in file.Chunks) objects[chunk.Sha256.ToLowerInvariant()] = bytes.Skip((int)chunk.Offset).Take((int)chunk.Bytes).ToArray();
                }
            }
            public Task<ClientRangeResponse> OpenAsync(Uri uri, long offset, long objectBytes, CancellationToken cancellation)
            {
                var data = objects[uri.Segments.Last()];
                Requests.Add(Tuple.Create(uri.Host, uri.Segments.Last(), offset));
                // Requests.Add runs first, so the number passed to Answer is the 1-based index of
                // this request.
                var answer = Answer(Requests.Count, data, offset) ?? Range(data, offset, data.Length - offset);
                return Task.FromResult(answer);
            }
            internal static ClientRangeResponse Range(byte[] data, long from, long count)
            {
                // A well-formed 206 answer. For example, offset 10 of a 64-byte chunk gives 54
                // bytes, the range 10..63 and a total length of 64.
                return new ClientRangeResponse(206, new MemoryStream(data, (int)from, (int)count), count, from, from + count - 1, data.Length);
            }
        }

        ClientInstallResult Install(Transport transport, IEnumerable<ClientDownloadSource> sources, CancellationToken cancellation = default(CancellationToken))
        {
            var plan = ClientDownloadPlan.Create(manifest, parent, new[] { "enUS" }, "enUS");
            using (var downloader = new ClientDownloader(sources, transport, path => long.MaxValue, 0, TimeSpan.FromSeconds(5), false, null, diagnostics.Add))
                return downloader.InstallAsync(plan, null, cancellation).GetAwaiter().GetResult();
        }

        void AssertInstalled()
        {
            string client = Path.Combine(parent, "CALDANO.PARTY-Client-1.60.1.70450");
            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(client, "Data", "data.000")));
            // The parent must hold only the finished client folder, so no stage folder is left
            // behind.
            Assert.Equal(new[] { "CALDANO.PARTY-Client-1.60.1.70450" }, Directory.GetFileSystemEntries(parent).Select(Path.GetFileName));
        }

        [Fact]
        public void A_failed_request_falls_back_to_the_mirror_which_then_leads()
        {
            var transport = new Transport(manifest) { Answer = (number, data, offset) => number == 1 ? new ClientRangeResponse(503, null, null, null, null, null) : null };
            Install(transport, ClientDownloadSources.Release);
            AssertInstalled();
            // One request goes to the first source, then all four chunks come from the mirror:
            // after the fallback the mirror stays first.
            Assert.Equal(new[] { "caldano.party", "download.caldano.party", "download.caldano.party", "download.caldano.party", "download.caldano.party" }, transport.Requests.Select(r => r.Item1));
            var fallback = diagnostics.Single(d => d.Code == "source_fallback");
            Assert.Equal("mirror", fallback.SourceId);
            Assert.Equal(503, diagnostics.Single(d => d.Phase == "retry").HttpStatus);
        }

        [Fact]
        public void One_source_gets_three_attempts_and_a_final_status_fails_at_once()
        {
            var transport = new Transport(manifest) { Answer = (number, data, offset) => new ClientRangeResponse(404, null, null, null, null, null) };
            var error = Assert.Throws<ClientDownloadException>(() => Install(transport, ClientDownloadSources.Release.Take(1)));
            Assert.Equal("http_status", error.Code);
            Assert.Equal(404, error.Details.HttpStatus);
            // 404 is retried for three attempts on the single source before the error surfaces.
            Assert.Equal(3, transport.Requests.Count);

            transport = new Transport(manifest) { Answer = (number, data, offset) => new ClientRangeResponse(401, null, null, null, null, null) };
            Assert.Equal("http_status", Support.Code(() => Install(transport, ClientDownloadSources.Release)));
            // 401 ends the install on the first request, with no retry and no fallback, although
            // both sources are offered.
            Assert.Single(transport.Requests);
        }

        [Fact]
        public void A_truncated_body_resumes_where_it_stopped_and_a_wrong_range_restarts_the_chunk()
        {
            var transport = new Transport(manifest)
            {
                Answer = (number, data, offset) =>
                    number == 1 ? new ClientRangeResponse(206, new MemoryStream(data, 0, 10), null, 0, 63, 64)
                    : number == 2 ? new ClientRangeResponse(200, new MemoryStream(data), data.Length, null, null, null)
                    : number == 4 ? new ClientRangeResponse(206, new MemoryStream(data), data.Length, 1, data.Length - 1, data.Length) : null
            };
            Install(transport, ClientDownloadSources.Release);
            AssertInstalled();
            var requests = transport.Requests;
            Assert.Equal(requests[0].Item2, requests[2].Item2);
            // The offsets are 0 and 10 for the truncated chunk, 0 for its restart, then 0 twice
            // for the next chunk and its retry.
            Assert.Equal(new long[] { 0, 10, 0, 0, 0 }, requests.Take(5).Select(r => r.Item3));
            Assert.Equal(new[] { "http_truncated", "http_range", "http_range" }, diagnostics.Where(d => d.Phase == "retry").Select(d => d.Code));
        }

        [Fact]
        public void A_paused_install_resumes_from_its_stage()
        {
            using (var pause = new CancellationTokenSource())
            {
                // Request 2 is still answered in full, and the cancelled token then surfaces as
                // OperationCanceledException.
                var first = new Transport(manifest) { Answer = (number, data, offset) => { if (number == 2) pause.Cancel(); return null; } };
                Assert.ThrowsAny<OperationCanceledException>(() => Install(first, ClientDownloadSources.Release, pause.Token));
                var second = new Transport(manifest);
                Install(second, ClientDownloadSources.Release);
                AssertInstalled();
                // The second run starts with the chunk that was in flight and never asks again for
                // the first chunk, which stayed in the stage.
                Assert.Equal(first.Requests[1].Item2, second.Requests[0].Item2);
                Assert.DoesNotContain(second.Requests, r => r.Item2 == first.Requests[0].Item2);
            }
        }
    }
}
