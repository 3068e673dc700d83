/*
 * Exception that carries a short string code as both Code and Message, with an optional inner
 * exception; Details is set only by the three-argument constructor and is null otherwise.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

namespace SeltaLor
{
    internal sealed class ClientDownloadException : Exception
    {
        internal readonly string Code;
        internal readonly ClientDownloadDiagnosticEntry Details;
        internal ClientDownloadException(string code) : base(code) { Code = code; }
        internal ClientDownloadException(string code, Exception inner)
            : base(code, inner) { Code = code; }
        internal ClientDownloadException(string code, Exception inner,
            ClientDownloadDiagnosticEntry details) : base(code, inner)
        { Code = code; Details = details; }
    }
}
