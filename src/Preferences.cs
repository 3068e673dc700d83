/*
 * Keeps per-user launcher choices in settings.json under the local application data folder. Load
 * never throws: it returns defaults on any problem and clamps what it reads. Save writes a
 * temporary file and then swaps it into place.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace SeltaLor
{
    sealed class Preferences
    {
        /// <summary>
        /// Public fields, so the JSON serializer can set them; keys absent from the file keep these
        /// defaults.
        /// </summary>
        public string Folder = "";
        public string Language = "en";
        public string GameLocale = "";
        public string GameLocaleFolder = "";
        public string[] GameLocales = new string[0];

        static string DirectoryPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALDANO.Party"); }
        }

        internal static Preferences Load()
        {
            try {
                string path = Path.Combine(DirectoryPath, "settings.json");
                // A file over 8192 bytes is ignored, as is a file holding only a JSON null.
                if (!File.Exists(path) || new FileInfo(path).Length > 8192) return new Preferences();
                Preferences loaded = Config.Json.Deserialize<Preferences>(File.ReadAllText(path));
                if (loaded == null) return new Preferences();
                loaded.Language = Words.Normalize(loaded.Language);
                // 240 is the same length limit that Resolve enforces.
                if (loaded.Folder == null || loaded.Folder.Length > 240) loaded.Folder = "";
                // Locales must pass GameLanguages.Known. Duplicates keep their first occurrence
                // and the list is capped at 10, after which GameLocale must be one of the
                // remaining entries or it is cleared.
                loaded.GameLocales = (loaded.GameLocales ?? new string[0]).Where(GameLanguages.Known).Distinct(StringComparer.Ordinal).Take(10).ToArray();
                if (!loaded.GameLocales.Contains(loaded.GameLocale)) loaded.GameLocale = "";
                if (loaded.GameLocaleFolder == null || loaded.GameLocaleFolder.Length > 240) loaded.GameLocaleFolder = "";
                return loaded;
            } catch { return new Preferences(); }
        }

        // Per-user only; never stores an account name, password, ticket, or game credential.
        internal void Save()
        {
            Directory.CreateDirectory(DirectoryPath);
            string path = Path.Combine(DirectoryPath, "settings.json");
            string temp = path + ".tmp";
            // Only these five values are written, with Language normalized again.
            Config.WriteJson(temp, new {
                Folder = Folder,
                Language = Words.Normalize(Language),
                GameLocale = GameLocale,
                GameLocaleFolder = GameLocaleFolder,
                GameLocales = GameLocales
            });
            // Replace swaps the temporary file over an existing settings file, while Move is used
            // the first time. Failures propagate to the caller.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
