/*
 * Builds an immutable diagnostic record for a client download. Each text input goes through a
 * DownloadDiagnosticSafety helper, and the numeric fields are clamped or dropped when out of
 * range. The ray token is kept only when it matches a strict pattern, so every field holds a
 * bounded value once the constructor returns.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SeltaLor
{
    /// <summary>Support metadata, not multiplayer packet correlation.</summary>
    internal sealed class ClientDownloadDiagnosticEntry
    {
        internal readonly string Code;
        internal readonly string Phase;
        internal readonly string SourceId;
        internal readonly string ObjectSha256;
        internal readonly string CfRay;
        internal readonly int Attempt;
        internal readonly int? HttpStatus;
        internal ClientDownloadDiagnosticEntry(string code, string phase,
            string sourceId = "", string objectSha256 = "", int attempt = 0,
            int? httpStatus = null, string cfRay = null)
        {
            Code = DownloadDiagnosticSafety.Code(code);
            Phase = DownloadDiagnosticSafety.Phase(phase);
            SourceId = DownloadDiagnosticSafety.Source(sourceId);
            ObjectSha256 = DownloadDiagnosticSafety.Hash(objectSha256);
            // Clamps the attempt count into 0..16, so -3 is stored as 0 and 40 as 16.
            Attempt = Math.Max(0, Math.Min(16, attempt));
            // Only statuses from 100 to 599 survive: 404 is kept, while 0 or 700 become null.
            HttpStatus = httpStatus != null && httpStatus >= 100 && httpStatus <= 599
                ? httpStatus : null;
            // Only a plain token of letters, digits and hyphens, at most 80 long, is kept.
            CfRay = cfRay != null && Regex.IsMatch(cfRay, "\\A[A-Za-z0-9-]{1,80}\\z")
                ? cfRay : null;
        }
    }
}
