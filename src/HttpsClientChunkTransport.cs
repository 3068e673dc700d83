/*
 * Fetches a byte range of a remote object over HTTPS and returns the raw status, body stream,
 * length and Content-Range parts without judging them. The constructor builds one client that
 * follows no redirects, asks for no compression, sends no cookies or default credentials, checks
 * certificate revocation and sends a checked User-Agent on every request. OpenAsync checks its
 * inputs, sends a ranged GET and hands the still-open response to the result, which then owns it.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SeltaLor
{
    internal sealed class HttpsClientChunkTransport : IClientChunkTransport, IDisposable
    {
        private readonly System.Net.Http.HttpClient client;

        internal HttpsClientChunkTransport(string userAgent)
        {
            // The pattern must span the whole string, since \A and \z allow no trailing newline:
            // the fixed prefix, a slash, then 1 to 64 letters, digits, dots, underscores or
            // hyphens.
            if (string.IsNullOrEmpty(userAgent) ||
                !Regex.IsMatch(userAgent, "\\ACALDANO\\.Party\\.Launcher/[A-Za-z0-9._-]{1,64}\\z"))
            {
                throw new ClientDownloadException("user_agent");
            }
            var handler = new System.Net.Http.HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None,
                UseCookies = false,
                UseDefaultCredentials = false,
                CheckCertificateRevocationList = true
            };
            // Passing true makes the client own the handler, so Dispose releases both.
            client = new System.Net.Http.HttpClient(handler, true)
            {
                Timeout = TimeSpan.FromSeconds(30.0)
            };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
            // Asking only for identity keeps byte offsets in line with the stored object; a
            // response that is still encoded gets flagged in the result.
            client.DefaultRequestHeaders.AcceptEncoding.Add(
                new System.Net.Http.Headers.StringWithQualityHeaderValue("identity"));
        }

        public async Task<ClientRangeResponse> OpenAsync(
            Uri uri, long offset, long objectBytes, CancellationToken cancellation)
        {
            ClientDownloadSources.ValidateObjectUri(uri);
            // The object may be at most 64 MiB, and the offset must fall inside it: with
            // objectBytes 1024, offsets 0 to 1023 pass and 1024 is rejected.
            if (offset < 0 || objectBytes <= 0 || objectBytes > 64L * 1024L * 1024L ||
                offset >= objectBytes)
            {
                throw new ClientDownloadException("download_source");
            }
            cancellation.ThrowIfCancellationRequested();
            using (var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Get, uri))
            {
                // Range ends are inclusive, so offset 100 with objectBytes 1024 asks for bytes
                // 100-1023, the rest of the object.
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(
                    offset, objectBytes - 1L);
                // ResponseHeadersRead returns once headers arrive, so the body is read from the
                // network later through the returned stream.
                var response = await client.SendAsync(
                    request,
                    System.Net.Http.HttpCompletionOption.ResponseHeadersRead,
                    cancellation)
                    .ConfigureAwait(false);
                // Disposing the request does not dispose the response, so it is disposed here only
                // on failure; on success it travels inside the result.
                try
                {
                    var range = response.Content.Headers.ContentRange;
                    var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    string ray = null;
                    System.Collections.Generic.IEnumerable<string> raws;
                    if (response.Headers.TryGetValues("CF-Ray", out raws))
                    {
                        ray = System.Linq.Enumerable.FirstOrDefault(raws);
                    }
                    // Content-Range values are used only when the unit is bytes and are otherwise
                    // null; the encoding flag is true if any Content-Encoding other than identity
                    // is present.
                    return new ClientRangeResponse(
                        (int)response.StatusCode,
                        body,
                        response.Content.Headers.ContentLength,
                        range != null && range.HasRange && range.Unit == "bytes"
                            ? range.From : (long?)null,
                        range != null && range.HasRange && range.Unit == "bytes"
                            ? range.To : (long?)null,
                        range != null && range.HasLength && range.Unit == "bytes"
                            ? range.Length : (long?)null,
                        System.Linq.Enumerable.Any(response.Content.Headers.ContentEncoding,
                            x => !string.Equals(x, "identity", StringComparison.OrdinalIgnoreCase)),
                        response,
                        ray);
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
