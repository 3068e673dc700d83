/*
 * Loads the client catalog embedded in the launcher and returns it only when downloads are
 * enabled, the resource can be read, ParseAndVerify accepts its bytes against the pinned hash, and
 * its client build equals Config.ClientVersion. A disabled pin, an unreadable resource or a build
 * mismatch throws ClientDownloadException with a catalog code. The spec classes are immutable
 * records for locales, files and chunks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace SeltaLor
{
    internal sealed class ClientLocaleSpec
    {
        internal readonly string Id, NativeName;
        internal readonly bool TextVerified, SpeechVerified;
        internal ClientLocaleSpec(string id, string name, bool text, bool speech)
        { Id = id; NativeName = name; TextVerified = text; SpeechVerified = speech; }
    }

    internal sealed class ClientChunkSpec
    {
        internal readonly long Offset, Bytes;
        internal readonly string Sha256;
        internal ClientChunkSpec(long offset, long bytes, string sha) { Offset = offset; Bytes = bytes; Sha256 = sha; }
    }

    internal sealed class ClientFileSpec
    {
        internal readonly string Path, Sha256;
        internal readonly long Bytes;
        internal readonly IReadOnlyList<string> RequiredForLocales;
        internal readonly IReadOnlyList<ClientChunkSpec> Chunks;
        internal ClientFileSpec(string path, long bytes, string sha, IEnumerable<string> locales,
            IEnumerable<ClientChunkSpec> chunks)
        {
            Path = path; Bytes = bytes; Sha256 = sha;
            // ToArray copies each sequence once, so later changes to the caller's collections do
            // not show through, and a null argument throws ArgumentNullException.
            RequiredForLocales = new ReadOnlyCollection<string>(locales.ToArray());
            Chunks = new ReadOnlyCollection<ClientChunkSpec>(chunks.ToArray());
        }
    }

    /// <summary>
    /// The pinned client catalog shipped inside the launcher. Only a published catalog whose bytes
    /// match the pin and whose build is the supported client is ever returned.
    /// </summary>
    internal static class ClientCatalog
    {
        internal static ClientManifest Load()
        {
            if (!ClientCatalogPin.DownloadsEnabled) throw new ClientDownloadException("catalog_unpublished");
            byte[] bytes;
            // Only InvalidDataException is mapped, to the same catalog_unpublished code as
            // disabled downloads, with the original kept as inner exception; other errors
            // propagate unchanged.
            try { bytes = Config.Resource("CALDANO.ClientCatalog.json"); }
            catch (InvalidDataException error) { throw new ClientDownloadException("catalog_unpublished", error); }
            ClientManifest manifest = ClientManifest.ParseAndVerify(bytes, ClientCatalogPin.ManifestSha256);
            // A catalog that passes the hash pin but was built for another client version is still
            // refused.
            if (manifest.ClientBuild != Config.ClientVersion) throw new ClientDownloadException("catalog_client_build");
            return manifest;
        }
    }
}
