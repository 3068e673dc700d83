/*
 * Holds every install dialog text in one table with three translations per key, and two helpers
 * over it. Get picks a language column and fills placeholders; Size turns byte counts into the
 * short figures that the size, space and progress texts take as arguments. All formatting uses the
 * invariant culture, so numbers read the same whatever the system culture is.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SeltaLor
{
    /// <summary>
    /// Texts of the install dialog, in the same order and with the same language rule as Words:
    /// Russian, Ukrainian, English.
    /// </summary>
    static class DownloadWords
    {
        /// <summary>
        /// Every array needs exactly three entries, or Get throws IndexOutOfRangeException for the
        /// missing language. A duplicate key makes this initializer throw when the class is first
        /// used. Several texts carry placeholders: size and error_code take two arguments, progress
        /// takes three, and space, downloading_source, file, connecting, mirror, error_http, error
        /// and diagnostic_ready take one each. Calling one of these with fewer arguments than it
        /// has placeholders throws FormatException.
        /// </summary>
        static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]> {
            { "title", new[] { "Загрузка клиента", "Завантаження клієнта", "Download the game client" } },
            { "intro", new[] {
                "Лаунчер скачает проверенный клиент с серверов CALDANO.PARTY и установит его в выбранную папку. Загрузку можно приостановить и продолжить позже.",
                "Лаунчер завантажить перевірений клієнт із серверів CALDANO.PARTY і встановить його у вибрану папку. Завантаження можна призупинити й продовжити пізніше.",
                "The launcher downloads the verified client from the CALDANO.PARTY servers and installs it into the folder you choose. You can pause the download and resume it later."
            } },
            { "folder", new[] { "Папка установки", "Папка встановлення", "Installation folder" } },
            { "browse", new[] { "Обзор…", "Огляд…", "Browse…" } },
            { "languages", new[] { "Языки игры", "Мови гри", "Game languages" } },
            { "choice", new[] {
                "Отметьте языки, которые нужно скачать. Основной язык задаёт текст и озвучку игры.",
                "Позначте мови, які потрібно завантажити. Основна мова задає текст і озвучення гри.",
                "Check the languages to download. The primary language sets the game's text and speech."
            } },
            { "primary", new[] { "Основной язык", "Основна мова", "Primary language" } },
            { "source", new[] { "Источник загрузки", "Джерело завантаження", "Download source" } },
            { "source_auto", new[] { "Автоматически (основной сервер, затем зеркало)", "Автоматично (основний сервер, потім дзеркало)", "Automatic (primary server, then mirror)" } },
            { "source_mirror", new[] { "Только зеркало", "Лише дзеркало", "Mirror only" } },
            { "source_primary", new[] { "Только основной сервер", "Лише основний сервер", "Primary server only" } },
            { "loading", new[] { "Загружаем каталог клиента…", "Завантажуємо каталог клієнта…", "Loading the client catalog…" } },
            { "select", new[] { "Выберите хотя бы один язык.", "Оберіть хоча б одну мову.", "Select at least one language." } },
            { "size", new[] { "Загрузка: {0} · на диске: {1}", "Завантаження: {0} · на диску: {1}", "Download: {0} · on disk: {1}" } },
            { "space", new[] { "Свободно на диске: {0}", "Вільно на диску: {0}", "Free disk space: {0}" } },
            { "start", new[] { "Скачать и установить", "Завантажити та встановити", "Download and install" } },
            { "pause", new[] { "Пауза", "Пауза", "Pause" } },
            { "pausing", new[] { "Приостанавливаем…", "Призупиняємо…", "Pausing…" } },
            { "paused", new[] {
                "Загрузка приостановлена. Нажмите «Скачать и установить», чтобы продолжить.",
                "Завантаження призупинено. Натисніть «Завантажити та встановити», щоб продовжити.",
                "Download paused. Press Download and install to resume."
            } },
            { "existing", new[] { "Клиент уже установлен — выбрать папку", "Клієнт уже встановлено — обрати папку", "Already installed — choose folder" } },
            { "close", new[] { "Закрыть", "Закрити", "Close" } },
            { "guide", new[] { "Установка через Battle.net", "Встановлення через Battle.net", "Install through Battle.net" } },
            { "open_log", new[] { "Открыть журнал", "Відкрити журнал", "Open log" } },
            { "copy_diagnostic", new[] { "Скопировать диагностику", "Скопіювати діагностику", "Copy diagnostic" } },
            { "preparing", new[] { "Подготовка…", "Підготовка…", "Preparing…" } },
            { "checking", new[] { "Проверяем уже скачанные файлы…", "Перевіряємо вже завантажені файли…", "Checking files already downloaded…" } },
            { "downloading", new[] { "Скачиваем…", "Завантажуємо…", "Downloading…" } },
            { "downloading_source", new[] { "Скачиваем с {0}…", "Завантажуємо з {0}…", "Downloading from {0}…" } },
            { "verifying", new[] { "Проверяем файлы…", "Перевіряємо файли…", "Verifying files…" } },
            { "committing", new[] { "Завершаем установку…", "Завершуємо встановлення…", "Finishing the installation…" } },
            { "complete", new[] { "Установка завершена.", "Встановлення завершено.", "Installation complete." } },
            { "progress", new[] { "{0} из {1} · {2}", "{0} з {1} · {2}", "{0} of {1} · {2}" } },
            { "file", new[] { "Файл: {0}", "Файл: {0}", "File: {0}" } },
            { "connecting", new[] { "Подключаемся к {0}…", "Підключаємося до {0}…", "Connecting to {0}…" } },
            { "mirror", new[] { "Переключаемся на {0}…", "Перемикаємося на {0}…", "Switching to {0}…" } },
            { "target_exists", new[] {
                "В этой папке уже есть CALDANO.PARTY-Client-1.60.1.70450. Выберите другую папку или укажите установленный клиент.",
                "У цій папці вже є CALDANO.PARTY-Client-1.60.1.70450. Оберіть іншу папку або вкажіть встановлений клієнт.",
                "This folder already holds CALDANO.PARTY-Client-1.60.1.70450. Choose another folder, or choose the installed client."
            } },
            { "space_insufficient", new[] { "Недостаточно места на диске.", "Недостатньо місця на диску.", "Not enough disk space." } },
            { "error_folder", new[] {
                "Эта папка не подходит. Выберите обычную локальную папку без ссылок, доступную вашему пользователю.",
                "Ця папка не підходить. Оберіть звичайну локальну папку без посилань, доступну вашому користувачу.",
                "This folder can't be used. Choose a local folder without links that your user can write to."
            } },
            { "error_dns", new[] { "Сервер загрузки не найден. Проверьте подключение к интернету.", "Сервер завантаження не знайдено. Перевірте підключення до інтернету.", "The download server could not be found. Check your internet connection." } },
            { "error_tls", new[] { "Не удалось установить защищённое соединение. Проверьте дату и время на ПК.", "Не вдалося встановити захищене з’єднання. Перевірте дату й час на ПК.", "A secure connection could not be made. Check your PC's date and time." } },
            { "error_connect", new[] { "Не удалось подключиться к серверу загрузки.", "Не вдалося підключитися до сервера завантаження.", "Could not connect to the download server." } },
            { "error_timeout", new[] { "Сервер загрузки не отвечает. Попробуйте продолжить позже.", "Сервер завантаження не відповідає. Спробуйте продовжити пізніше.", "The download server is not responding. Try to resume later." } },
            { "error_hash", new[] { "Скачанные данные не прошли проверку. Нажмите «Скачать и установить», чтобы повторить.", "Завантажені дані не пройшли перевірку. Натисніть «Завантажити та встановити», щоб повторити.", "Downloaded data failed verification. Press Download and install to retry." } },
            { "error_resume", new[] { "Прежнюю загрузку не удалось продолжить. Выберите другую папку.", "Попереднє завантаження не вдалося продовжити. Оберіть іншу папку.", "The earlier download could not be resumed. Choose another folder." } },
            { "error_network", new[] { "Соединение прервалось. Нажмите «Скачать и установить», чтобы продолжить.", "З’єднання перервалося. Натисніть «Завантажити та встановити», щоб продовжити.", "The connection was interrupted. Press Download and install to resume." } },
            { "error_http", new[] { "Сервер загрузки ответил ошибкой {0}.", "Сервер завантаження відповів помилкою {0}.", "The download server answered with error {0}." } },
            { "error_http_unknown", new[] { "Сервер загрузки прислал неожиданный ответ.", "Сервер завантаження надіслав неочікувану відповідь.", "The download server sent an unexpected answer." } },
            { "error", new[] { "Загрузка не удалась ({0}).", "Завантаження не вдалося ({0}).", "The download failed ({0})." } },
            { "error_code", new[] { "Код: {0} · {1}", "Код: {0} · {1}", "Code: {0} · {1}" } },
            { "unavailable", new[] { "Загрузка клиента пока недоступна.", "Завантаження клієнта поки недоступне.", "The client download is not available yet." } },
            { "error_catalog", new[] { "Каталог клиента не прошёл проверку.", "Каталог клієнта не пройшов перевірку.", "The client catalog failed verification." } },
            { "diagnostic_memory", new[] { "Диагностика хранится только в памяти.", "Діагностика зберігається лише в пам’яті.", "Diagnostics are kept in memory only." } },
            { "diagnostic_ready", new[] { "Журнал диагностики: сеанс {0}", "Журнал діагностики: сеанс {0}", "Diagnostic log: session {0}" } },
            { "diagnostic_failed", new[] { "Не удалось открыть или скопировать диагностику.", "Не вдалося відкрити або скопіювати діагностику.", "The diagnostic could not be opened or copied." } },
            { "diagnostic_copied", new[] { "Диагностика скопирована в буфер обмена.", "Діагностику скопійовано в буфер обміну.", "Diagnostic copied to the clipboard." } }
        };

        /// <summary>
        /// The same rule as Words.Get: "uk" and "en" pick their texts, anything else Russian; an
        /// unknown key comes back unchanged, and only a call with arguments is formatted.
        /// </summary>
        internal static string Get(string lang, string key, params object[] args)
        {
            // The comparison is exact and case-sensitive, so "EN", "en-US" or null all get index
            // 0.
            int i = lang == "uk" ? 1 : lang == "en" ? 2 : 0;
            string[] values;
            // A missing key returns the key itself, even when arguments are given, so a missing
            // text shows up as its key on screen instead of throwing.
            if (!T.TryGetValue(key, out values)) return key;
            // A placeholder text called without arguments comes back raw, braces included.
            // Example: Get("en", "progress", "1.2 GB", "3.5 GB", "40%") gives "1.2 GB of 3.5 GB ·
            // 40%", and Get("en", "error_http", 503) gives "The download server answered with
            // error 503."
            return args.Length == 0 ? values[i] : string.Format(CultureInfo.InvariantCulture, values[i], args);
        }

        /// <summary>
        /// A short size in binary units, the same in every language: 3.5 GB, 512 KB.
        /// </summary>
        internal static string Size(long bytes)
        {
            // TB is the last unit: larger values stay in TB, so 2048 TB prints as "2048 TB".
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            // Zero and negative counts never enter the loop, so 0 gives "0 B" and -5 gives "-5 B".
            double value = bytes; int unit = 0;
            // Each step divides by 1024. For example, 3758096384 bytes becomes 3670016 KB, then
            // 3584 MB, then 3.5 GB, where the loop stops because 3.5 is below 1024.
            while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
            // "0.#" keeps at most one decimal and drops a trailing zero, so 1.96 GB prints as "2
            // GB". Rounding happens after the unit is chosen, so 1048535 bytes stops at 1023.96 KB
            // and prints as "1024 KB".
            return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
