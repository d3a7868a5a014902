/*
 * Localizes UI text for nine two-letter language codes, with English as the fallback for anything
 * unrecognized. T resolves a key by checking Stage5Texts, the local Texts table and Stage2Texts in
 * a fixed order, first for the current language and then for English, and returns the key itself
 * if nothing matches. Translate works backwards from text already on screen: an exact match in any
 * language maps back to its key and is resolved again, otherwise known prefixes and unit words are
 * rewritten. ApplyTo walks a WPF visual tree and runs Translate on its texts, so calling
 * SetLanguage and then ApplyTo relabels an open window.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JallaRen.Windows.Services;

/// <summary>
/// Static and stateful: CurrentLanguage is process-wide, so every window and every caller shares
/// one language.
/// </summary>
public static class AppLanguageService
{
    /// <summary>
    /// These codes are ISO 639-1 two-letter codes, the same form
    /// CultureInfo.TwoLetterISOLanguageName returns, so DetectSystemLanguage can pass the OS value
    /// straight to Normalize.
    /// </summary>
    public const string English = "en";
    public const string Russian = "ru";
    public const string Ukrainian = "uk";
    public const string German = "de";
    public const string Spanish = "es";
    public const string French = "fr";
    public const string Italian = "it";
    public const string Portuguese = "pt";
    public const string Turkish = "tr";

    /// <summary>
    /// Starts as Russian until SetLanguage is called. T, ReplaceKnownPrefix, ReplaceUnitWords and
    /// the URL properties in AppSettings read it at call time, so a change affects text produced
    /// afterwards. Text already assigned to controls stays as it is until ApplyTo runs again.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = Russian;

    /// <summary>
    /// Keyed by text key, then by language code. Entries hold English, Russian and Ukrainian only,
    /// and some, such as subtitle.settings and language.description, have no English value, so for
    /// those T relies on the stage tables or returns the key. Every value here also feeds
    /// TextToKey, so editing a translation changes which displayed strings Translate can recognize.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["nav.secure"] = new() { [English] = "Secure", [Russian] = "Защита", [Ukrainian] = "Захист" },
        ["nav.location"] = new() { [English] = "Location", [Russian] = "Локация", [Ukrainian] = "Локація" },
        ["nav.plan"] = new() { [English] = "Plan", [Russian] = "Тариф", [Ukrainian] = "Тариф" },
        ["nav.settings"] = new() { [English] = "Settings", [Russian] = "Настройки", [Ukrainian] = "Параметри" },
        ["title.settings"] = new() { [English] = "Settings", [Russian] = "Настройки", [Ukrainian] = "Параметри" },
        ["subtitle.settings"] = new() { [Russian] = "протокол, ключ, антиблокировка, запуск и язык на ноутбуке", [Ukrainian] = "протокол, ключ, антиблок, запуск і мова на ноутбуці" },
        ["hero.protection"] = new() { [English] = "Protection", [Russian] = "Защита", [Ukrainian] = "Захист" },
        ["hero.location"] = new() { [English] = "Location", [Russian] = "Локация", [Ukrainian] = "Локація" },
        ["hero.plan"] = new() { [English] = "Plan", [Russian] = "Тариф", [Ukrainian] = "Тариф" },
        ["hero.settings"] = new() { [English] = "Settings", [Russian] = "Настройки", [Ukrainian] = "Параметри" },
        ["footer.ready"] = new() { [English] = "Windows backend is ready", [Russian] = "Windows-бэкенд готов", [Ukrainian] = "Windows-бекенд готовий" },
        ["footer.open_control"] = new() { [English] = "Open control panel", [Russian] = "Открыть панель управления", [Ukrainian] = "Відкрити панель керування" },
        ["footer.agreement"] = new() { [English] = "Service agreement", [Russian] = "Соглашение об услуге", [Ukrainian] = "Угода про послугу" },
        ["footer.conditions"] = new() { [English] = "Terms", [Russian] = "Условия", [Ukrainian] = "Умови" },
        ["footer.privacy"] = new() { [English] = "Privacy", [Russian] = "Конфиденциальность", [Ukrainian] = "Конфіденційність" },
        ["footer.jalvizo_protection"] = new() { [English] = "Jalvizo Protection", [Russian] = "Jalvizo Защита", [Ukrainian] = "Jalvizo Захист" },
        ["footer.ui_mode"] = new() { [English] = "UI mode", [Russian] = "Режим UI", [Ukrainian] = "Режим UI" },
        ["footer.ui_compact"] = new() { [English] = "compact", [Russian] = "компактный", [Ukrainian] = "компактний" },
        ["footer.development_version"] = new() { [English] = "Development version: {0}", [Russian] = "Версия разработки: {0}", [Ukrainian] = "Версія розробки: {0}" },
        ["connection.enable"] = new() { [English] = "Enable protection", [Russian] = "Включить защиту", [Ukrainian] = "Увімкнути захист" },
        ["connection.disable"] = new() { [English] = "Disable protection", [Russian] = "Выключить защиту", [Ukrainian] = "Вимкнути захист" },
        ["connection.import_enable"] = new() { [English] = "Import and enable protection", [Russian] = "Импортировать и включить защиту", [Ukrainian] = "Імпортувати та увімкнути захист" },
        ["connection.show_diagnostics"] = new() { [English] = "Show diagnostics", [Russian] = "Показать диагностику", [Ukrainian] = "Показати діагностику" },
        ["connection.hide_diagnostics"] = new() { [English] = "Hide diagnostics", [Russian] = "Скрыть диагностику", [Ukrainian] = "Сховати діагностику" },
        ["connection.diagnostics_description"] = new() { [English] = "Protection logs for network diagnostics. Error messages appear here.", [Russian] = "Логи защиты для диагностики сети. Ошибки соединения показываются здесь.", [Ukrainian] = "Логи захисту для діагностики мережі. Помилки підключення показуються тут." },
        ["search.window_title"] = new() { [English] = "JallaRen search", [Russian] = "Поиск JallaRen", [Ukrainian] = "Пошук JallaRen" },
        ["search.subtitle"] = new() { [English] = "country, city, protection, plan, settings", [Russian] = "страна, город, защита, тариф, настройки", [Ukrainian] = "країна, місто, захист, тариф, параметри" },
        ["search.placeholder"] = new() { [English] = "Country, city or setting", [Russian] = "Страна, город или параметр", [Ukrainian] = "Країна, місто або параметр" },
        ["version.development"] = new() { [English] = "Development version {0}, after installation the site is {1}", [Russian] = "Версия разработки {0}, после установки сайт {1}", [Ukrainian] = "Версія розробки {0}, після встановлення сайт {1}" },
        ["version.latest"] = new() { [English] = "Official version {0}, update not required", [Russian] = "Официальная версия {0}, обновление не требуется", [Ukrainian] = "Офіційна версія {0}, оновлення не потрібне" },
        ["version.update_available"] = new() { [English] = "Version {0} is available, installed version is {1}", [Russian] = "Доступна версия {0}, установлена версия {1}", [Ukrainian] = "Доступна версія {0}, встановлена версія {1}" },
        ["version.site_not_checked"] = new() { [English] = "site not checked", [Russian] = "сайт не проверен", [Ukrainian] = "сайт не перевірений" },
        ["language.description"] = new() { [Russian] = "язык интерфейса", [Ukrainian] = "мова інтерфейсу" },
        ["language.english"] = new() { [English] = "English", [Russian] = "English", [Ukrainian] = "English" },
        ["language.russian"] = new() { [English] = "Russian", [Russian] = "Русский", [Ukrainian] = "Російська" },
        ["language.ukrainian"] = new() { [English] = "Ukrainian", [Russian] = "Украинский", [Ukrainian] = "Українська" },
        ["update.download_progress"] = new() { [English] = "Downloading update... {0}%", [Russian] = "Скачивание обновления... {0}%", [Ukrainian] = "Завантаження оновлення... {0}%" },
        ["plan.default_summary"] = new() { [English] = "Traffic amount, duration and set price", [Russian] = "Объем трафика, срок действия и заданная цена", [Ukrainian] = "Обсяг трафіку, строк дії та задана ціна" },
            ["plan.summary_format"] = new() { [English] = "{0}. {1} per month", [Russian] = "{0}. {1} в месяц", [Ukrainian] = "{0}. {1} на місяць" },
        ["common.error"] = new() { [English] = "Error", [Russian] = "Ошибка", [Ukrainian] = "Помилка" },
        ["account.key"] = new() { [English] = "Account key", [Russian] = "Ключ аккаунта", [Ukrainian] = "Ключ акаунта" },
        ["account.sign_in"] = new() { [English] = "Sign in", [Russian] = "Войти", [Ukrainian] = "Увійти" },
        ["split_tunneling.open"] = new() { [English] = "Split tunneling", [Russian] = "Раздельное туннелирование", [Ukrainian] = "Роздільне тунелювання" },
        ["connection.allow_local_network"] = new() { [English] = "Allow local network access", [Russian] = "Разрешить доступ к локальной сети", [Ukrainian] = "Дозволити доступ до локальної мережі" },
    };

    /// <summary>
    /// Must stay below Texts. Static field initializers run in textual order, so declaring it
    /// earlier would call BuildTextToKey while Texts is still null and make the type initializer
    /// throw.
    /// </summary>
    private static readonly Dictionary<string, string> TextToKey = BuildTextToKey();
    /// <summary>
    /// Captured once when the class initializes. T consults it for the current language after
    /// Texts, and for English only as the last step before returning the key.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Stage2Texts = Stage2Language.Texts;
    /// <summary>
    /// Checked before everything else in T, so an entry here for the current language overrides
    /// Texts. Its English value is also preferred over the English in Texts.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Stage5Texts = Stage5Language.Texts;

    public static string DetectSystemLanguage()
    {
        // An invariant or unsupported UI culture, such as one reporting "iv" or "pl", ends up as
        // English through Normalize.
        return Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant());
    }

    public static string Normalize(string? lang)
    {
        // Null becomes an empty string, so Trim and the comparison need no separate null check; "
        // RU " normalizes to "ru".
        lang = (lang ?? "").Trim().ToLowerInvariant();
        // Anything outside the nine constants, including an empty string or a regional tag like
        // "pt-br", maps to English rather than being kept.
        return lang is Russian or Ukrainian or English or German or Spanish or French or Italian or Portuguese or Turkish ? lang : English;
    }

    public static void SetLanguage(string? lang)
    {
        // Only updates the stored code. Controls that are already rendered keep their text until
        // ApplyTo or another Translate pass runs.
        CurrentLanguage = Normalize(lang);
    }

    /// <summary>
    /// Example with CurrentLanguage "de" and key "nav.secure": Texts has no German entry, so unless
    /// a stage table supplies German, or Stage5Texts supplies English, the result is "Secure" from
    /// Texts. With "en" and "subtitle.settings", Texts has no English entry, so the lookup falls
    /// through to the checks below and returns "subtitle.settings" unless a stage table knows the
    /// key.
    /// </summary>
    public static string T(string key)
    {
        if (Stage5Texts.TryGetValue(key, out var stage5item) && stage5item.TryGetValue(CurrentLanguage, out var stage5value))
            return stage5value;

        // For keys found in Texts, Stage2 in the current language and then Stage5 English are
        // tried before Texts' own English, so a stage translation in the right language beats an
        // English fallback.
        if (Texts.TryGetValue(key, out var item))
        {
            if (item.TryGetValue(CurrentLanguage, out var value)) return value;
            if (Stage2Texts.TryGetValue(key, out var stage2item) && stage2item.TryGetValue(CurrentLanguage, out var stage2value))
                return stage2value;
            if (Stage5Texts.TryGetValue(key, out var stage5fallback) && stage5fallback.TryGetValue(English, out var stage5en))
                return stage5en;
            if (item.TryGetValue(English, out var en)) return en;
        }

        // Also reached when the key is in Texts but no earlier step matched. The repeated
        // current-language and Stage5 English checks then simply fail again.
        if (Stage2Texts.TryGetValue(key, out var stageFallback))
        {
            if (stageFallback.TryGetValue(CurrentLanguage, out var stageValue)) return stageValue;
        }
        if (Stage5Texts.TryGetValue(key, out var stage5last) && stage5last.TryGetValue(English, out var stage5lastEn))
            return stage5lastEn;
        // stageFallback is left null when Stage2Texts lacks the key, hence the null check. Reached
        // this way, only Stage2's English value remains before giving up.
        if (stageFallback != null && stageFallback.TryGetValue(English, out var stageEn)) return stageEn;

        // Returning the key shows a visible placeholder instead of an empty label.
        return key;
    }

    /// <summary>
    /// Arguments are formatted with the current culture, while the template follows
    /// CurrentLanguage. For example, update.download_progress with 42 gives "Downloading update...
    /// 42%" in English when no stage table overrides it. A template whose placeholders exceed the
    /// supplied arguments makes string.Format throw FormatException.
    /// </summary>
    public static string Tf(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);

    public static string Translate(string text)
    {
        // Whitespace-only text is returned untouched and null becomes an empty string, so callers
        // never get null back.
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        var trimmed = text.Trim();
        // Matching is ordinal on the trimmed text and accepts a value in any language held in
        // Texts. With English current and no stage override, "  Параметри" becomes "  Settings";
        // every settings key shares that English text, so it does not matter which one the map
        // kept.
        if (TextToKey.TryGetValue(trimmed, out var key))
        {
            return PreserveOuterSpaces(text, T(key));
        }

        // Text that is not a whole known string, such as "Баланс: 120" with its changing number,
        // goes through prefix and unit rewriting instead.
        return TranslateDynamic(text);
    }

    public static void ApplyTo(DependencyObject root)
    {
        // Call on the UI thread that owns root, since it reads and writes WPF control properties.
        ApplyIterative(root);
    }

    private static Dictionary<string, string> BuildTextToKey()
    {
        // Maps every non-blank value in every language back to its key, so text already shown in
        // Russian can be localized again after a language switch. When two keys share a value,
        // such as "Settings" under nav.settings and title.settings, the dictionary keeps whichever
        // key is enumerated last.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in Texts)
            foreach (var value in kv.Value.Values)
                if (!string.IsNullOrWhiteSpace(value)) result[value] = kv.Key;
        return result;
    }
    private static void ApplyIterative(DependencyObject root)
    {
        // Breadth-first with an explicit queue, so a deep tree cannot exhaust the call stack.
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        // Caps the walk at 2500 dequeued nodes. On larger trees the remaining elements are left
        // untranslated, without an error.
        int guard = 0;
        while (queue.Count > 0 && guard < 2500)
        {
            var current = queue.Dequeue();
            guard++;
            if (current is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text))
                tb.Text = Translate(tb.Text);
            // Only string content is translated; other content is left unchanged here.
            if (current is ContentControl cc && cc.Content is string content && !string.IsNullOrWhiteSpace(content))
                cc.Content = Translate(content);
            // Every Window reached gets its title replaced with the app.title text, whatever the
            // title was before.
            if (current is Window w)
                w.Title = T("app.title");

            int count;
            // GetChildrenCount throws for objects that are not Visual or Visual3D. Such a node has
            // already been translated above, but its children are skipped.
            try { count = VisualTreeHelper.GetChildrenCount(current); } catch { continue; }
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                if (child != null) queue.Enqueue(child);
            }
        }
    }

    private static string TranslateDynamic(string text)
    {
        var value = text;
        // Each call rewrites at most one leading phrase and passes its result to the next call, so
        // a string that starts with a known phrase in any listed language is converted to
        // CurrentLanguage. For example, with French current, "Подключено: Берлин" becomes
        // "Connecté : Берлин" and the rest is kept as is.
        value = ReplaceKnownPrefix(value, "Баланс: ", "Balance: ", "Баланс: ", "Guthaben: ", "Saldo: ", "Solde : ", "Saldo: ", "Saldo: ", "Bakiye: ");
        value = ReplaceKnownPrefix(value, "Трафик: ", "Traffic: ", "Трафік: ", "Traffic: ", "Tráfico: ", "Trafic : ", "Traffico: ", "Tráfego: ", "Trafik: ");
        value = ReplaceKnownPrefix(value, "Тариф: ", "Plan: ", "Тариф: ", "Tarif: ", "Plan: ", "Offre : ", "Piano: ", "Plano: ", "Plan: ");
        value = ReplaceKnownPrefix(value, "Лимит тарифа: ", "Plan limit: ", "Ліміт тарифу: ", "Tariflimit: ", "Límite del plan: ", "Limite de l’offre : ", "Limite piano: ", "Limite do plano: ", "Plan limiti: ");
        value = ReplaceKnownPrefix(value, "Лимит Free: ", "Free limit: ", "Ліміт Free: ", "Free-Limit: ", "Límite Free: ", "Limite Free : ", "Limite Free: ", "Limite Free: ", "Free limiti: ");
        value = ReplaceKnownPrefix(value, "Выбрана локация: ", "Selected location: ", "Вибрана локація: ", "Ausgewählter Standort: ", "Ubicación seleccionada: ", "Emplacement choisi : ", "Località selezionata: ", "Localização escolhida: ", "Seçilen konum: ");
        value = ReplaceKnownPrefix(value, "Подключено: ", "Connected: ", "Підключено: ", "Verbunden: ", "Conectado: ", "Connecté : ", "Connesso: ", "Conectado: ", "Bağlandı: ");
        value = ReplaceKnownPrefix(value, "Включаем защиту через ", "Turning protection on via ", "Вмикаємо захист через ", "Schutz wird aktiviert über ", "Activando protección mediante ", "Activation de la protection via ", "Attivazione protezione tramite ", "Ativando proteção via ", "Koruma şu konumla açılıyor: ");
        value = ReplaceKnownPrefix(value, "Доступно локаций: ", "Locations available: ", "Доступно локацій: ", "Verfügbare Standorte: ", "Ubicaciones disponibles: ", "Emplacements disponibles : ", "Località disponibili: ", "Localizações disponíveis: ", "Kullanılabilir konumlar: ");
        value = ReplaceKnownPrefix(value, "Эта локация доступна с тарифом ", "This location is available with ", "Ця локація доступна з тарифом ", "Dieser Standort ist verfügbar mit ", "Esta ubicación está disponible con ", "Cet emplacement est disponible avec ", "Questa località è disponibile con ", "Esta localização está disponível com ", "Bu konum şu planla kullanılabilir: ");
        value = ReplaceKnownPrefix(value, "доступна с тарифом ", "available with ", "доступна з тарифом ", "verfügbar mit ", "disponible con ", "disponible avec ", "disponibile con ", "disponível com ", "şu planla kullanılabilir: ");
        value = ReplaceKnownPrefix(value, "нагрузка ", "load ", "навантаження ", "Auslastung ", "carga ", "charge ", "carico ", "carga ", "yük ");
        // Only Russian, English and Ukrainian forms are listed, so every other language gets "up
        // to ". For example, "до 10 Мбит/с" in English becomes "up to 10 Мбит/с" here and "up to
        // 10 Mbit/s" after ReplaceUnitWords.
        value = ReplaceKnownPrefix(value, "до ", "up to ", "до ", null, null, null, null, null, null);
        // Unit words are handled after all prefixes and are replaced anywhere in the string, not
        // only at its start.
        return ReplaceUnitWords(value);
    }

    private static string ReplaceKnownPrefix(string value, string ru, string en, string uk, string? de = null, string? es = null, string? fr = null, string? it = null, string? pt = null, string? tr = null)
    {
        // Candidates are tried in the order ru, en, uk, de, es, fr, it, pt, tr, skipping null or
        // empty ones, and the first one that starts the string wins.
        foreach (var prefix in new[] { ru, en, uk, de, es, fr, it, pt, tr }.Where(prefix => !string.IsNullOrEmpty(prefix)).Cast<string>())
        {
            if (!value.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // Russian and Ukrainian always have a form. The other languages fall back to the
            // English form when their argument is null, as in the "до " call.
            var replacement = CurrentLanguage switch
            {
                Russian => ru,
                Ukrainian => uk,
                German => de ?? en,
                Spanish => es ?? en,
                French => fr ?? en,
                Italian => it ?? en,
                Portuguese => pt ?? en,
                Turkish => tr ?? en,
                _ => en
            };
            // Example: with value "Trafic : 2 ГБ" and CurrentLanguage "it", the French prefix
            // matches with a length of 9, and the result is "Traffico: 2 ГБ".
            return replacement + value[prefix.Length..];
        }

        // A value that starts with none of the listed prefixes comes back unchanged.
        return value;
    }

    private static string ReplaceUnitWords(string value)
    {
        // Substrings are replaced wherever they occur, with ordinal matching. Кбит/с and Мбит/с
        // are replaced before бит/с; otherwise "Мбит/с" would become "Мbit/s" with a Cyrillic М.
        // For example, "отклик 40 мс" becomes "response 40 ms".
        if (CurrentLanguage == English)
        {
            return value.Replace("Кбит/с", "Kbit/s", StringComparison.Ordinal)
                .Replace("Мбит/с", "Mbit/s", StringComparison.Ordinal)
                .Replace("бит/с", "bit/s", StringComparison.Ordinal)
                .Replace("КБ", "KB", StringComparison.Ordinal)
                .Replace("МБ", "MB", StringComparison.Ordinal)
                .Replace("ГБ", "GB", StringComparison.Ordinal)
                .Replace("мс", "ms", StringComparison.Ordinal)
                .Replace("доступна", "available", StringComparison.Ordinal)
                .Replace("нагрузка", "load", StringComparison.Ordinal)
                .Replace("отклик", "response", StringComparison.Ordinal)
                .Replace("текущий", "current", StringComparison.Ordinal);
        }

        if (CurrentLanguage == Ukrainian)
        {
            // Ukrainian leaves КБ, МБ, ГБ and мс as they are and only respells the bit rates and
            // the words.
            return value.Replace("Кбит/с", "Кбіт/с", StringComparison.Ordinal)
                .Replace("Мбит/с", "Мбіт/с", StringComparison.Ordinal)
                .Replace("бит/с", "біт/с", StringComparison.Ordinal)
                .Replace("доступна", "доступна", StringComparison.Ordinal)
                .Replace("нагрузка", "навантаження", StringComparison.Ordinal)
                .Replace("отклик", "відгук", StringComparison.Ordinal)
                .Replace("текущий", "поточний", StringComparison.Ordinal);
        }

        // For these languages only the English words are rewritten, so Cyrillic unit abbreviations
        // stay as they are. Russian matches no branch and is returned unchanged.
        if (CurrentLanguage == German)
            return value.Replace("available", "verfügbar", StringComparison.Ordinal).Replace("load", "Auslastung", StringComparison.Ordinal).Replace("response", "Antwort", StringComparison.Ordinal).Replace("current", "aktuell", StringComparison.Ordinal);
        if (CurrentLanguage == Spanish)
            return value.Replace("available", "disponible", StringComparison.Ordinal).Replace("load", "carga", StringComparison.Ordinal).Replace("response", "respuesta", StringComparison.Ordinal).Replace("current", "actual", StringComparison.Ordinal);
        if (CurrentLanguage == French)
            return value.Replace("available", "disponible", StringComparison.Ordinal).Replace("load", "charge", StringComparison.Ordinal).Replace("response", "réponse", StringComparison.Ordinal).Replace("current", "actuel", StringComparison.Ordinal);
        if (CurrentLanguage == Italian)
            return value.Replace("available", "disponibile", StringComparison.Ordinal).Replace("load", "carico", StringComparison.Ordinal).Replace("response", "risposta", StringComparison.Ordinal).Replace("current", "attuale", StringComparison.Ordinal);
        if (CurrentLanguage == Portuguese)
            return value.Replace("available", "disponível", StringComparison.Ordinal).Replace("load", "carga", StringComparison.Ordinal).Replace("response", "resposta", StringComparison.Ordinal).Replace("current", "atual", StringComparison.Ordinal);
        if (CurrentLanguage == Turkish)
            return value.Replace("available", "kullanılabilir", StringComparison.Ordinal).Replace("load", "yük", StringComparison.Ordinal).Replace("response", "yanıt", StringComparison.Ordinal).Replace("current", "mevcut", StringComparison.Ordinal);

        return value;
    }

    private static string PreserveOuterSpaces(string original, string translated)
    {
        // Counts the outer whitespace of the original. For example, "  Plan " gives leading 2 and
        // trailing 1, so a translated "Тариф" comes back as "  Тариф ".
        var leading = original.Length - original.TrimStart().Length;
        var trailing = original.Length - original.TrimEnd().Length;
        return original[..leading] + translated + (trailing > 0 ? original[^trailing..] : "");
    }
}
