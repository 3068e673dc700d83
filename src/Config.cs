/*
 * Holds the launcher's fixed settings, a few shared helpers and the three-language text table.
 * Config supplies constants that other code compares against, such as the client version, the
 * login address and the app version. It also supplies a JSON serializer built fresh on each access
 * with size and depth caps. Words looks up display text by key and language and formats
 * placeholders with invariant culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace SeltaLor
{
    /// <summary>
    /// Static and stateless apart from its constants; each member can be used on its own without
    /// setup.
    /// </summary>
    static class Config
    {
        /// <summary>
        /// Sent as part of the User-Agent on every request GetJson makes.
        /// </summary>
        internal const string Version = "1.0.7";
        internal const bool StoreStartupUpdates = false;
        /// <summary>
        /// The only client build accepted. VersionMatches compares the file version of WowB.exe
        /// with it exactly, and ParseStatus discards a status whose build differs. The same number
        /// is written into several Words texts, which must be edited to match if this changes.
        /// </summary>
        internal const string ClientVersion = "1.60.1.70450";
        /// <summary>
        /// Host name from which LoginUrl is built.
        /// </summary>
        internal const string Portal = "play.caldano.party";
        internal const string Website = "https://caldano.party";
        /// <summary>
        /// Fetched through GetJson, which requires HTTPS, and read by ParseStatus.
        /// </summary>
        internal const string StatusUrl = "https://caldano.party/api/status";
        internal const string BattleNetDownload = "https://download.battle.net/en-us/desktop";
        internal const string ClientInstallGuide = "https://news.blizzard.com/en-us/article/24304160/the-world-of-warcraft-forever-beta-now-live";
        /// <summary>
        /// Login endpoint on port 8081. CheckLogin expects the server to echo it with srp/ appended
        /// as srp_url, so the trailing slash matters.
        /// </summary>
        internal const string LoginUrl = "https://" + Portal + ":8081/bnetserver/login/";
        internal const string PublicKey = "02596F0D0C061A8B30745988FD72C59E29EC367FB0F341F28E0F08D037BAFC69";

        /// <summary>
        /// Uppercase hex without separators, the same form Hash returns, so the two can be compared
        /// as plain strings without case folding.
        /// </summary>
        internal const string EngineSha256 = "F1C5E8E7E5887AC9690F96BB6761BD76775B8F616546F8A71DEEC07EB5976F1F";


        internal static JavaScriptSerializer Json
        {
            // Creates a new serializer on every access, capped at 32768 characters and 12 levels
            // of nesting; the length cap also limits Serialize output. GetJson's 32768-byte read
            // limit keeps decoded text within the character cap, because UTF-8 never yields more
            // characters than bytes.
            get { return new JavaScriptSerializer { MaxJsonLength = 32 * 1024, RecursionLimit = 12 }; }
        }

        /// <summary>
        /// Reads an embedded resource of this assembly into a byte array. The name must match the
        /// manifest resource name exactly.
        /// </summary>
        internal static byte[] Resource(string name)
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // GetManifestResourceStream returns null for an unknown name, which this check
                // turns into an InvalidDataException carrying resource_missing.
                if (input == null) throw new InvalidDataException("resource_missing");
                using (MemoryStream out_ = new MemoryStream())
                {
                    input.CopyTo(out_);
                    return out_.ToArray();
                }
            }
        }

        internal static string Hash(byte[] bytes)
        {
            // Returns the SHA-256 as 64 uppercase hex digits. BitConverter yields pairs joined by
            // dashes, such as 4F-1A, and removing the dashes leaves 4F1A.
            using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        }

        internal static void WriteJson(string path, object value)
        {
            // Overwrites the file, written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, Json.Serialize(value), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Display texts keyed by name. Each value array holds Russian, Ukrainian and English in that
    /// order, and the index chosen in Get relies on that order.
    /// </summary>
    static class Words
    {
        /// <summary>
        /// Every array needs all three entries, or Get throws for the missing language. Keys are
        /// shared with other code: the LauncherException codes from ClientPaths and the
        /// RealmSnapshot states checking, online, offline and unknown each have an entry here.
        /// Entries containing {0} or {1} expect arguments through Get. externalError has no
        /// placeholder, so any arguments passed for it are ignored by string.Format.
        /// </summary>
        static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]> {
            { "headline", new[] { "РЕАЛЬНОСТЬ\nНАЧИНАЕТСЯ ЗДЕСЬ", "РЕАЛЬНІСТЬ\nПОЧИНАЄТЬСЯ ТУТ", "YOUR WORLD.\nYOUR REALITY." } },
            { "intro", new[] {
                "За пределами привычного — твой Азерот.\nВойди в мир Trinity WoW Forever Actual.",
                "За межами звичного — твій Азерот.\nУвійди у світ Trinity WoW Forever Actual.",
                "Beyond the familiar, Azeroth awaits.\nEnter Trinity WoW Forever Actual."
            } },
            { "play", new[] { "ИГРАТЬ", "ГРАТИ", "PLAY NOW" } },
            { "starting", new[] { "ЗАПУСК…", "ЗАПУСК…", "STARTING…" } },
            { "playing", new[] { "ИГРА ЗАПУЩЕНА", "ГРА ПРАЦЮЄ", "GAME RUNNING" } },
            { "register", new[] { "РЕГИСТРАЦИЯ", "РЕЄСТРАЦІЯ", "CREATE ACCOUNT" } },
            { "website", new[] { "САЙТ", "САЙТ", "WEBSITE" } },
            { "news", new[] { "НОВОСТИ", "НОВИНИ", "NEWS" } },
            { "install", new[] { "УСТАНОВИТЬ КЛИЕНТ", "ВСТАНОВИТИ КЛІЄНТ", "INSTALL GAME CLIENT" } },
            { "installTitle", new[] { "Установка клиента", "Встановлення клієнта", "Install the game client" } },
            { "installIntro", new[] {
                "Установка игры выполняется через официальный Battle.net.",
                "Гра встановлюється через офіційний Battle.net.",
                "Install the game through the official Battle.net app."
            } },
            { "installSteps", new[] {
                "1. Установите или откройте приложение Battle.net.\n\n2. В World of Warcraft выберите версию Forever Beta и нажмите «Установить». Для загрузки нужен доступ к бете в вашем аккаунте Battle.net.\n\n3. Дождитесь завершения установки, вернитесь сюда и выберите папку _classic_beta_ с WowB.exe.",
                "1. Встановіть або відкрийте застосунок Battle.net.\n\n2. У World of Warcraft оберіть версію Forever Beta і натисніть «Встановити». Для завантаження потрібен доступ до бети у вашому акаунті Battle.net.\n\n3. Дочекайтеся завершення встановлення, поверніться сюди й оберіть папку _classic_beta_ з WowB.exe.",
                "1. Install or open the Battle.net desktop app.\n\n2. In World of Warcraft, select Forever Beta and click Install. Your Battle.net account needs access to the beta to download it.\n\n3. Wait for installation to finish, return here and select the _classic_beta_ folder containing WowB.exe."
            } },
            { "installVersion", new[] {
                "Для CALDANO.PARTY нужен клиент 1.60.1.70450. Другая сборка не подойдёт; Battle.net может предлагать более новую версию.",
                "Для CALDANO.PARTY потрібен клієнт 1.60.1.70450. Інша збірка не підійде; Battle.net може пропонувати новішу версію.",
                "CALDANO.PARTY requires client 1.60.1.70450. Other builds will not work; Battle.net may offer a newer version."
            } },
            { "getBattleNet", new[] { "Скачать Battle.net", "Завантажити Battle.net", "Download Battle.net" } },
            { "installGuide", new[] { "Инструкция Blizzard", "Інструкція Blizzard", "Blizzard install guide" } },
            { "alreadyInstalled", new[] { "Клиент установлен — выбрать папку", "Клієнт встановлено — обрати папку", "Already installed — choose folder" } },
            { "close", new[] { "Закрыть", "Закрити", "Close" } },
            { "minimize", new[] { "Свернуть", "Згорнути", "Minimize" } },
            { "folderLabel", new[] { "ПАПКА ИГРЫ", "ПАПКА ГРИ", "GAME FOLDER" } },
            { "choose", new[] { "Выбрать папку клиента", "Обрати папку клієнта", "Choose your game folder" } },
            { "browse", new[] { "ОБЗОР", "ОГЛЯД", "BROWSE" } },
            { "clientHint", new[] { "Нужен WowB.exe · клиент 1.60.1.70450", "Потрібен WowB.exe · клієнт 1.60.1.70450", "Requires WowB.exe · client 1.60.1.70450" } },
            { "gameLanguage", new[] { "ЯЗЫК ИГРЫ", "МОВА ГРИ", "GAME LANGUAGE" } },
            { "checking", new[] { "Проверяем мир…", "Перевіряємо світ…", "Checking the realm…" } },
            { "online", new[] { "МИР В СЕТИ", "СВІТ У МЕРЕЖІ", "REALM ONLINE" } },
            { "offline", new[] { "МИР НЕ В СЕТИ", "СВІТ ПОЗА МЕРЕЖЕЮ", "REALM OFFLINE" } },
            { "unknown", new[] { "СТАТУС НЕДОСТУПЕН", "СТАТУС НЕДОСТУПНИЙ", "STATUS UNAVAILABLE" } },
            { "players", new[] { "Игроков: {0} / {1}", "Гравців: {0} / {1}", "Players: {0} / {1}" } },
            { "statusHint", new[] { "Обновляется автоматически", "Оновлюється автоматично", "Updates automatically" } },
            { "secure", new[] { "Защищённое подключение", "Захищене підключення", "Secure connection" } },
            { "tlsChecking", new[] { "Проверка защищённого входа…", "Перевірка захищеного входу…", "Checking secure sign-in…" } },
            { "tlsUnknown", new[] { "Защищённый вход пока недоступен", "Захищений вхід поки недоступний", "Secure sign-in unavailable" } },
            { "noCert", new[] { "Сертификаты устанавливать не нужно", "Сертифікати встановлювати не потрібно", "No certificate installation required" } },
            { "refresh", new[] { "Обновить статус", "Оновити статус", "Refresh status" } },
            { "folderDialog", new[] { "Выберите _classic_beta_ с WowB.exe или папку над ней", "Оберіть _classic_beta_ з WowB.exe або батьківську папку", "Choose _classic_beta_ containing WowB.exe, or its parent folder" } },
            { "invalidFolder", new[] { "В выбранной папке нет подходящего клиента WowB.exe версии 1.60.1.70450.", "У вибраній папці немає відповідного WowB.exe версії 1.60.1.70450.", "This folder does not contain WowB.exe version 1.60.1.70450." } },
            { "unsafePath", new[] { "Выберите обычную локальную папку игры без ссылок и перенаправлений.", "Оберіть звичайну локальну папку гри без посилань і перенаправлень.", "Choose a local game folder without symbolic links or redirected folders." } },
            { "folderAccess", new[] { "Нет доступа к папке игры. Переместите клиент в папку, доступную вашему пользователю.", "Немає доступу до папки гри. Перемістіть клієнт у папку, доступну вашому користувачу.", "The game folder is not writable. Move the client to a folder your user can access." } },
            { "wrongVersion", new[] { "Поддерживается только клиент 1.60.1.70450. Установлен: {0}.", "Підтримується лише клієнт 1.60.1.70450. Встановлено: {0}.", "Only client 1.60.1.70450 is supported. Installed: {0}." } },
            { "clientIntegrity", new[] { "Файл WowB.exe отличается от проверенной официальной версии 1.60.1.70450. Восстановите официальный клиент.", "Файл WowB.exe відрізняється від перевіреної офіційної версії 1.60.1.70450. Відновіть офіційний клієнт.", "WowB.exe differs from the verified file. Restore the official, unmodified 1.60.1.70450 client." } },
            { "tlsBlocked", new[] { "Не удалось проверить защищённый вход на play.caldano.party. Проверьте интернет и дату на ПК, затем повторите. Проверка сертификата обязательна.", "Не вдалося перевірити захищений вхід на play.caldano.party. Перевірте інтернет і дату на ПК, потім повторіть. Перевірка сертифіката обов’язкова.", "Secure sign-in to play.caldano.party could not be verified. Check your internet connection and PC date, then retry. Certificate validation is required." } },
            { "alreadyRunning", new[] { "Закройте WowB.exe из этой папки, затем нажмите «Играть».", "Закрийте WowB.exe з цієї папки, потім натисніть «Грати».", "Close WowB.exe from this folder, then press Play." } },
            { "launchError", new[] { "Клиент не удалось подготовить. Подробности: Logs\\launcher.log в папке игры. Код: {0}", "Не вдалося підготувати клієнт. Подробиці: Logs\\launcher.log у папці гри. Код: {0}", "The client could not be prepared. See Logs\\launcher.log in the game folder. Code: {0}" } },
            { "keyStarting", new[] { "Подготавливаем клиент…", "Готуємо клієнт…", "Preparing the client…" } },
            { "keyWaiting", new[] { "Клиент запущен · ожидаем вход", "Клієнт запущено · очікуємо вхід", "Client started · waiting for sign-in" } },
            { "keyReady", new[] { "Клиент готов · приятной игры", "Клієнт готовий · приємної гри", "Client ready · enjoy your adventure" } },
            { "keepOpen", new[] { "Оставьте лаунчер открытым, пока играете.", "Залиште лаунчер відкритим під час гри.", "Keep the launcher open while you play." } },
            { "closePlaying", new[] { "Лаунчер поддерживает подключение клиента. Свернуть его в трей и продолжить игру?", "Лаунчер підтримує підключення клієнта. Згорнути його в трей і продовжити гру?", "The launcher maintains the client connection. Minimize it to the tray and keep playing?" } },
            { "trayOpen", new[] { "Открыть лаунчер", "Відкрити лаунчер", "Open launcher" } },
            { "trayExit", new[] { "Закрыть лаунчер", "Закрити лаунчер", "Exit launcher" } },
            { "externalError", new[] { "Не удалось открыть браузер. Адрес сайта: ", "Не вдалося відкрити браузер. Адреса сайту: ", "Could not open your browser. Website: " } },
            { "updatePlay", new[] { "ОБНОВЛЕНИЕ…", "ОНОВЛЕННЯ…", "UPDATING…" } },
            { "updateReopen", new[] { "ОТКРОЙТЕ ЗАНОВО", "ВІДКРИЙТЕ ЗНОВУ", "REOPEN LAUNCHER" } },
            { "updateChecking", new[] { "Microsoft Store: проверяем обновления…", "Microsoft Store: перевіряємо оновлення…", "Microsoft Store: checking for updates…" } },
            { "updateDownloading", new[] { "Microsoft Store: скачиваем обновление{0}", "Microsoft Store: завантажуємо оновлення{0}", "Microsoft Store: downloading update{0}" } },
            { "updateInstalling", new[] { "Microsoft Store: устанавливаем обновление…", "Microsoft Store: встановлюємо оновлення…", "Microsoft Store: installing update…" } },
            { "updateUpdated", new[] { "Обновление установлено. Закройте и снова откройте лаунчер.", "Оновлення встановлено. Закрийте та знову відкрийте лаунчер.", "Update installed. Close and reopen the launcher." } },
            { "updateUnavailable", new[] { "Обновление Store недоступно. Можно играть текущей версией.", "Оновлення Store недоступне. Можна грати поточною версією.", "Store update unavailable. You can play with this version." } },
            { "updateDeferred", new[] { "Обновление отложено. Можно играть текущей версией.", "Оновлення відкладено. Можна грати поточною версією.", "Update deferred. You can play with this version." } },
            { "updateCanceled", new[] { "Обновление отменено. Можно играть текущей версией.", "Оновлення скасовано. Можна грати поточною версією.", "Update canceled. You can play with this version." } },
            { "settingsError", new[] { "Не удалось сохранить папку. Выбор действует до закрытия лаунчера.", "Не вдалося зберегти папку. Вибір діє до закриття лаунчера.", "Your folder could not be saved. It is available until you close the launcher." } }
        };

        /// <summary>
        /// Returns the key itself when it is not in the table, so a misspelled key shows up as raw
        /// text instead of throwing.
        /// </summary>
        internal static string Get(string lang, string key, params object[] args)
        {
            // Only uk and en are matched. ru, null and any other value all pick index 0, the
            // Russian text, unlike Normalize, which maps unknown values to en.
            int i = lang == "uk" ? 1 : lang == "en" ? 2 : 0;
            string[] values;
            if (!T.TryGetValue(key, out values)) return key;
            // Without arguments the template is returned as stored, so a {0} stays literal. With
            // arguments it is formatted with invariant culture: players with 1234 and 5000 in
            // English gives Players: 1234 / 5000.
            return args.Length == 0 ? values[i] : string.Format(CultureInfo.InvariantCulture, values[i], args);
        }

        internal static string Normalize(string lang)
        {
            // Anything other than en, uk or ru, including null and other casing such as EN,
            // becomes en.
            return lang == "en" || lang == "uk" || lang == "ru" ? lang : "en";
        }

        /// <summary>
        /// Exposes the table's keys without exposing the texts.
        /// </summary>
        internal static IEnumerable<string> Keys { get { return T.Keys; } }
    }
}
