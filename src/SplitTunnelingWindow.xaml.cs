/*
 * Shows and edits a device's split-tunneling policy in a WPF window, loading it from the API or a
 * local cache and saving it back. The server response in the response field decides what the user
 * may see: unless it is both editable and has visible rules, the rule list is cleared and a locked
 * card is shown instead of the editor. Rules enter the editor through ParseRules, from pasted text
 * or an imported JSON file, and are held in ruleItems behind a filtered view driven by the search
 * box. Saving builds a policy from the editor, sends it, and replaces the local state and the
 * cache with the server reply.
 */
using JallaRen.Windows.Models;
using JallaRen.Windows.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace JallaRen.Windows;

public partial class SplitTunnelingWindow : Window
{
    /// <summary>
    /// Client for the load and save calls; only used when a token is present.
    /// </summary>
    private readonly JalvizoApiClient apiClient;
    /// <summary>
    /// Empty or whitespace token means no account session, so loading uses the built-in hidden
    /// policy instead of the API.
    /// </summary>
    private readonly string token;
    private readonly string deviceId;
    /// <summary>
    /// Local cache keyed by account and device, written after every successful load or save and
    /// read back only when the first load fails.
    /// </summary>
    private readonly SplitTunnelPolicyStore policyStore;
    /// <summary>
    /// The editor's working set of rules; saving and exporting build their rule lists from here,
    /// not from response.Policy.Rules.
    /// </summary>
    private readonly ObservableCollection<RuleEditorItem> ruleItems = new();
    /// <summary>
    /// Default view over ruleItems that applies FilterRule, so the list box and the counts in
    /// UpdateRuleSummary show only rules matching the search text.
    /// </summary>
    private readonly ICollectionView rulesView;
    /// <summary>
    /// The caller's belief that the account has PREMIUM; compared with the server reply to detect
    /// an access mismatch.
    /// </summary>
    private readonly bool expectedPremium;
    private readonly string expectedPlanTitle;
    /// <summary>
    /// True when PREMIUM is expected but the reply leaves the editor locked; switches the locked
    /// card's text and makes its button reload instead of opening the pricing page.
    /// </summary>
    private bool accessSyncProblem;
    /// <summary>
    /// Last loaded, cached or saved reply; starts as an empty response so handlers running before
    /// the first load see Editable as false.
    /// </summary>
    private SplitTunnelResponse response = new();
    /// <summary>
    /// Set while a load or save is running; handlers that change rules or start another request
    /// return early while it is true.
    /// </summary>
    private bool busy;

    public SplitTunnelingWindow(JalvizoApiClient apiClient, string token, string deviceId, string accountKey,
        bool expectedPremium, string expectedPlanTitle)
    {
        // The named controls must exist before the fields and texts below are assigned to them.
        InitializeComponent();
        this.apiClient = apiClient;
        this.token = token;
        this.deviceId = deviceId;
        this.expectedPremium = expectedPremium;
        this.expectedPlanTitle = expectedPlanTitle;
        policyStore = new SplitTunnelPolicyStore(accountKey, deviceId);
        rulesView = CollectionViewSource.GetDefaultView(ruleItems);
        // The filter is set before the view is bound, so the list never shows unfiltered items.
        rulesView.Filter = FilterRule;
        RulesListBox.ItemsSource = rulesView;
        ApplyLanguage();
        UpdateRuleSummary();
        // The first load runs once the window is shown and may fall back to the cached copy if the
        // request fails.
        Loaded += async (_, _) => await LoadPolicyAsync(useCacheOnFailure: true);
    }

    /// <summary>
    /// Sets every static caption in the current language through L; the rule items are refreshed
    /// too because their labels are computed per language.
    /// </summary>
    private void ApplyLanguage()
    {
        Title = "JallaRen - " + L("Split tunneling", "Раздельное туннелирование", "Роздільне тунелювання");
        TitleText.Text = L("Split tunneling", "Раздельное туннелирование", "Роздільне тунелювання");
        SubtitleText.Text = L(
            "Choose which websites and networks should bypass VPN or be routed only through VPN. Use search to quickly find a rule in a large list.",
            "Выберите, какие сайты и сети должны открываться без VPN или только через VPN. Поиск поможет быстро найти нужное правило даже в большом списке.",
            "Виберіть, які сайти й мережі мають відкриватися без VPN або лише через VPN. Пошук допоможе швидко знайти потрібне правило навіть у великому списку.");
        EnabledCheckBox.Content = L("Enable split tunneling", "Включить раздельное туннелирование",
            "Увімкнути роздільне тунелювання");
        ModeTitleText.Text = L("Traffic mode", "Режим трафика", "Режим трафіку");
        ((ComboBoxItem)ModeComboBox.Items[0]).Content = L("Selected addresses bypass VPN",
            "Выбранные адреса открывать без VPN", "Вибрані адреси відкривати без VPN");
        ((ComboBoxItem)ModeComboBox.Items[1]).Content = L("Only selected addresses use VPN",
            "Только выбранные адреса открывать через VPN", "Лише вибрані адреси відкривати через VPN");
        ModeHintTitleText.Text = L("Recommended mode", "Рекомендуемый режим", "Рекомендований режим");
        ModeHintText.Text = L(
            "Use bypass mode for websites that block VPN or require your regular connection.",
            "Для сайтов, которые блокируют VPN или требуют обычное подключение, используйте режим открытия без VPN.",
            "Для сайтів, які блокують VPN або потребують звичайного підключення, використовуйте режим відкриття без VPN.");
        RulesTitleText.Text = L("Rules", "Правила", "Правила");
        RulesHelpText.Text = L(
            "Add an exact domain, full URL, IPv4 address or CIDR network from /8 to /32. You can paste several lines at once. Reconnect VPN after saving.",
            "Добавьте точный домен, полный URL, IPv4-адрес или CIDR-подсеть от /8 до /32. Можно вставить сразу несколько строк. После сохранения переподключите VPN.",
            "Додайте точний домен, повний URL, IPv4-адресу або CIDR-підмережу від /8 до /32. Можна вставити одразу кілька рядків. Після збереження перепідключіть VPN.");
        BulkRulesPlaceholderText.Text = L(
            "Enter a domain, URL, IP or network. Multiple rules can be pasted, one per line.",
            "Введите домен, URL, IP или подсеть. Можно вставить несколько правил - по одному на строку.",
            "Введіть домен, URL, IP або підмережу. Можна вставити кілька правил - по одному на рядок.");
        AddRulesButton.Content = L("Add rules", "Добавить правила", "Додати правила");
        RulesSearchPlaceholderText.Text = L("Search by domain, IP or rule type",
            "Поиск по домену, IP или типу правила", "Пошук за доменом, IP або типом правила");
        ClearRulesSearchButton.Content = L("Clear search", "Очистить поиск", "Очистити пошук");
        WarningText.Text = L(
            "Addresses routed outside VPN see your real IP and their traffic is not protected by VPN. If settings cannot be verified, JallaRen uses full VPN mode for safety.",
            "Адреса, открываемые вне VPN, увидят ваш настоящий IP, а их трафик не будет защищён VPN. Если настройки нельзя проверить, JallaRen для безопасности использует полный VPN.",
            "Адреси, що відкриваються поза VPN, бачитимуть вашу справжню IP-адресу, а їхній трафік не буде захищений VPN. Якщо налаштування неможливо перевірити, JallaRen для безпеки використовує повний VPN.");
        ImportButton.Content = L("Import JSON", "Импорт JSON", "Імпорт JSON");
        ExportButton.Content = L("Export JSON", "Экспорт JSON", "Експорт JSON");
        ReloadButton.Content = L("Reload", "Обновить", "Оновити");
        SaveButton.Content = L("Save", "Сохранить", "Зберегти");
        PremiumLockedTitleText.Text = L("The system domain list is available on PREMIUM",
            "Системный список доменов доступен на PREMIUM", "Системний список доменів доступний на PREMIUM");
        PremiumLockedBodyText.Text = L(
            "System exclusions continue to work automatically, but their contents are hidden. PREMIUM lets you view the list, search, export it and save personal rules for this device.",
            "Системные исключения продолжают работать автоматически, но их содержимое скрыто. PREMIUM позволяет просматривать список, искать и экспортировать правила, а также сохранять персональные настройки для этого устройства.",
            "Системні винятки продовжують працювати автоматично, але їхній вміст приховано. PREMIUM дає змогу переглядати список, шукати й експортувати правила, а також зберігати персональні налаштування для цього пристрою.");
        PremiumLockedButton.Content = L("Get PREMIUM", "Получить PREMIUM", "Отримати PREMIUM");
    // Tooltips repeat the placeholder texts, which are set just above and so are already
    // localized.
    RulesSearchBox.ToolTip = RulesSearchPlaceholderText.Text;
        BulkRulesTextBox.ToolTip = BulkRulesPlaceholderText.Text;
        RefreshRuleLanguage();
        UpdateRuleSummary();
    }

    /// <summary>
    /// Loads the policy, applies the compatibility and visibility rules in a fixed order, then
    /// renders; a failure falls back to the cache or the hidden policy and leaves saving disabled.
    /// </summary>
    private async Task LoadPolicyAsync(bool useCacheOnFailure)
    {
        SetBusy(true, L("Loading settings...", "Загрузка настроек...", "Завантаження налаштувань..."));
        try
        {
            response = string.IsNullOrWhiteSpace(token)
                ? SystemSplitTunnelPolicy.LoadHidden()
                : await apiClient.GetSplitTunnelingAsync(token, deviceId);
            // Must run before NormalizeVisibility, which would otherwise lock the response and
            // clear rules that the compatibility step would accept as visible.
            ApplyLegacyPremiumCompatibility(response);
            NormalizeVisibility(response);
            // A mismatch needs PREMIUM expected, no entitlement from the server, and a reply that
            // still leaves the editor locked.
            accessSyncProblem = expectedPremium && !response.PremiumEntitled
                && (!response.Editable || !response.RulesVisible);
            // The reply is cached after normalization, so a locked reply is stored with its rules
            // already cleared.
            policyStore.Save(response);
            RenderPolicy();
            // Three status texts: editing available with the rule limit, an access mismatch, or
            // the plain locked state.
            SetBusy(false,
                response.Editable && response.RulesVisible
                    ? string.Format(CultureInfo.CurrentCulture,
                        L("PREMIUM editing is available. Up to {0} additional rules; built-in hidden rules do not count.",
                            "Доступно редактирование PREMIUM. До {0} дополнительных правил; встроенные скрытые правила не учитываются.",
                            "Доступне редагування PREMIUM. До {0} додаткових правил; вбудовані приховані правила не враховуються."),
                        response.MaxRules)
                    : accessSyncProblem
                        ? L("PREMIUM is active, but access synchronization failed. Refresh after updating the web part.",
                            "PREMIUM активен, но синхронизация доступа не выполнена. Обновите web-часть и повторите.",
                            "PREMIUM активний, але синхронізацію доступу не виконано. Оновіть web-частину й повторіть.")
                        : L("System exclusions are active. The domain list is hidden and available only on PREMIUM.",
                            "Системные исключения активны. Список доменов скрыт и доступен только на PREMIUM.",
                            "Системні винятки активні. Список доменів приховано й доступний лише на PREMIUM."));
        }
        catch
        {
            // Only the first load passes true; Reload passes false, so a failed reload never shows
            // a stale cached copy.
            var cached = useCacheOnFailure ? policyStore.Load() : null;
            // A cached copy is used only when it reports Available; otherwise the hidden built-in
            // policy is shown.
            response = cached?.Available == true ? cached : SystemSplitTunnelPolicy.LoadHidden();
            ApplyLegacyPremiumCompatibility(response);
            NormalizeVisibility(response);
            // In this branch the mismatch only needs PREMIUM expected and a locked result, since
            // the server gave no entitlement answer.
            accessSyncProblem = expectedPremium && (!response.Editable || !response.RulesVisible);
            RenderPolicy();
            SetBusy(false,
                cached?.Available == true && cached.Editable && cached.RulesVisible
                    ? L("Showing the last saved PREMIUM copy. Reload before saving.",
                        "Показана последняя сохранённая копия PREMIUM. Обновите данные перед сохранением.",
                        "Показано останню збережену копію PREMIUM. Оновіть дані перед збереженням.")
                    : accessSyncProblem
                        ? L("PREMIUM is active, but the server could not be reached or did not confirm access.",
                            "PREMIUM активен, но сервер недоступен или не подтвердил доступ.",
                            "PREMIUM активний, але сервер недоступний або не підтвердив доступ.")
                        : L("System exclusions are active. Their contents remain hidden until PREMIUM is confirmed.",
                            "Системные исключения активны. Их содержимое останется скрытым до подтверждения PREMIUM.",
                            "Системні винятки активні. Їхній вміст залишатиметься прихованим до підтвердження PREMIUM."));
            // Runs after SetBusy, which would otherwise re-enable saving for an editable cached
            // copy; the user must reload before saving.
            SaveButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Shows either the locked card or the editor, based only on Editable and RulesVisible
    /// together, and fills the editor controls from response.Policy when unlocked.
    /// </summary>
    private void RenderPolicy()
    {
        var premiumUnlocked = response.Editable && response.RulesVisible;
        // The locked card text explains either a sync mismatch, with the expected plan title in
        // brackets when known, or the normal PREMIUM offer.
        if (accessSyncProblem)
        {
            PremiumLockedTitleText.Text = L("PREMIUM is active, but access is not synchronized",
                "PREMIUM активен, но доступ не синхронизирован", "PREMIUM активний, але доступ не синхронізовано");
            PremiumLockedBodyText.Text = L(
                "The account reports an active PREMIUM plan" +
                (string.IsNullOrWhiteSpace(expectedPlanTitle) ? "." : " (" + expectedPlanTitle + ").") +
                " JallaRen could not confirm split-tunneling access. Update the web part to Stage186 and click Refresh.",
                "В аккаунте определён активный PREMIUM" +
                (string.IsNullOrWhiteSpace(expectedPlanTitle) ? "." : " (" + expectedPlanTitle + ").") +
                " JallaRen не смог подтвердить доступ к раздельному туннелированию. Обновите web-часть до Stage186 и нажмите «Обновить».",
                "В акаунті визначено активний PREMIUM" +
                (string.IsNullOrWhiteSpace(expectedPlanTitle) ? "." : " (" + expectedPlanTitle + ").") +
                " JallaRen не зміг підтвердити доступ до роздільного тунелювання. Оновіть web-частину до Stage186 і натисніть «Оновити».");
            PremiumLockedButton.Content =
                L("Refresh access", "Обновить доступ", "Оновити доступ");
        }
        else
        {
            PremiumLockedTitleText.Text = L("The system domain list is available on PREMIUM",
                "Системный список доменов доступен на PREMIUM", "Системний список доменів доступний на PREMIUM");
            PremiumLockedBodyText.Text = L(
                "System exclusions continue to work automatically, but their contents are hidden. PREMIUM lets you view the list, search, export it and save personal rules for this device.",
                "Системные исключения продолжают работать автоматически, но их содержимое скрыто. PREMIUM позволяет просматривать список, искать и экспортировать правила, а также сохранять персональные настройки для этого устройства.",
                "Системні винятки продовжують працювати автоматично, але їхній вміст приховано. PREMIUM дає змогу переглядати список, шукати й експортувати правила, а також зберігати персональні налаштування для цього пристрою.");
            PremiumLockedButton.Content =
                L("Get PREMIUM", "Получить PREMIUM", "Отримати PREMIUM");
        }

        // Import, export and save are hidden while locked, but Reload stays visible in both
        // states.
        PremiumLockedCard.Visibility = premiumUnlocked ? Visibility.Collapsed : Visibility.Visible;
        EditorCard.Visibility = premiumUnlocked ? Visibility.Visible : Visibility.Collapsed;
        ImportButton.Visibility = premiumUnlocked ? Visibility.Visible : Visibility.Collapsed;
        ExportButton.Visibility = premiumUnlocked ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = premiumUnlocked ? Visibility.Visible : Visibility.Collapsed;
        ReloadButton.Visibility = Visibility.Visible;

        if (!premiumUnlocked)
        {
            // Clearing both the response rules and the editor items keeps no hidden rule content
            // in memory for display, search or export.
            response.Policy.Rules.Clear();
            ruleItems.Clear();
            rulesView.Refresh();
            UpdateRuleSummary();
            SetEditorEnabled(false);
            return;
        }

        EnabledCheckBox.IsChecked = response.Policy.Enabled;
        // Any mode other than only_vpn, compared ignoring case, selects the first item, the bypass
        // mode.
        ModeComboBox.SelectedIndex = string.Equals(response.Policy.Mode, "only_vpn", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        ReplaceRules(response.Policy.Rules);
        SetEditorEnabled(true);
    }

    /// <summary>
    /// Upgrades a reply for an expected PREMIUM account that is editable but not marked as showing
    /// rules; it does nothing in any other case and creates an empty policy when none was sent.
    /// </summary>
    private void ApplyLegacyPremiumCompatibility(SplitTunnelResponse value)
    {
        value.Policy ??= new SplitTunnelPolicyDto();
        if (!expectedPremium || value.RulesVisible || !value.Editable)
        {
            return;
        }

        // Responses without rules_visible: unredacted rules for PREMIUM are treated as visible.
        if (!value.Policy.RulesRedacted && value.Policy.Rules.Count > 0)
        {
            value.RulesVisible = true;
            value.PremiumEntitled = true;
        }
    }

    /// <summary>
    /// Forces every reply that is not both editable and showing rules into a fully locked state: no
    /// editing, no rule limit, policy locked and redacted, and no rules.
    /// </summary>
    private static void NormalizeVisibility(SplitTunnelResponse value)
    {
        value.Policy ??= new SplitTunnelPolicyDto();
        if (value.Editable && value.RulesVisible)
        {
            return;
        }
        value.Editable = false;
        value.RulesVisible = false;
        value.MaxRules = 0;
        value.Policy.Locked = true;
        value.Policy.RulesRedacted = true;
        value.Policy.Rules.Clear();
    }

    /// <summary>
    /// Rebuilds the editor list from rules: types are normalized, values trimmed, empty values
    /// dropped and duplicates removed by type and value ignoring case.
    /// </summary>
    private void ReplaceRules(IEnumerable<SplitTunnelRuleDto> rules)
    {
        ruleItems.Clear();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            var type = NormalizeRuleType(rule.Type);
            var value = (rule.Value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value) ||
                (string.Equals(type, "domain", StringComparison.OrdinalIgnoreCase) && string.Equals(value.TrimEnd('.'), "yadro.ru", StringComparison.OrdinalIgnoreCase))) continue;
            var key = type + "|" + value;
            // Items take their editable flag from the current response; SetEditorEnabled later
            // overrides it for all items.
            if (seen.Add(key)) ruleItems.Add(new RuleEditorItem(type, value, response.Editable));
        }
        rulesView.Refresh();
        UpdateRuleSummary();
    }

    /// <summary>
    /// Turns the editor state into a policy to send or export, throwing InvalidOperationException
    /// with a localized message when the rule limit is exceeded or the feature is on with no rules.
    /// </summary>
    private SplitTunnelPolicyDto BuildPolicyFromEditor()
    {
        var rules = ruleItems.Select(item => new SplitTunnelRuleDto
        {
            Type = item.Type,
            Value = item.Value,
            IncludeSubdomains = false
        }).ToList();
        // MaxRules of zero skips the limit check; the count comes from CountCustomRules, not from
        // rules.Count.
        if (response.MaxRules > 0 && SystemSplitTunnelPolicy.CountCustomRules(rules) > response.MaxRules)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                L("Your plan allows up to {0} additional rules. Built-in hidden rules do not count.",
                    "Ваш тариф позволяет добавить до {0} собственных правил. Встроенные скрытые правила не учитываются.",
                    "Ваш тариф дозволяє додати до {0} власних правил. Вбудовані приховані правила не враховуються."),
                response.MaxRules));
        }
        // Turning the feature off with no rules is allowed; only an enabled empty policy is
        // rejected.
        if (EnabledCheckBox.IsChecked == true && rules.Count == 0)
        {
            throw new InvalidOperationException(L("Add at least one rule or turn the feature off.",
                "Добавьте хотя бы одно правило или выключите функцию.", "Додайте хоча б одне правило або вимкніть функцію."));
        }
        return new SplitTunnelPolicyDto
        {
            DeviceId = deviceId,
            Platform = "windows",
            Enabled = EnabledCheckBox.IsChecked == true,
            Mode = ModeComboBox.SelectedItem is ComboBoxItem item && string.Equals(item.Tag?.ToString(), "only_vpn", StringComparison.OrdinalIgnoreCase)
                ? "only_vpn" : "bypass_vpn",
            Revision = response.Policy.Revision,
            Rules = rules
        };
    }

    /// <summary>
    /// Parses text into rules, one per line, as a CIDR network, an IPv4 address or a domain, with
    /// duplicates removed; any invalid line throws and no rules from the batch are returned.
    /// </summary>
    private List<SplitTunnelRuleDto> ParseRules(string text)
    {
        var result = new List<SplitTunnelRuleDto>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // CR is turned into LF, so a CRLF line break yields an empty line, which is then skipped.
        foreach (var line in (text ?? string.Empty).Replace('\r', '\n').Split('\n'))
        {
            var value = line.Trim();
            // Lines starting with # are treated as comments and skipped.
            if (string.IsNullOrWhiteSpace(value) || value.StartsWith('#')) continue;
            string type, normalized;
            if (Regex.IsMatch(value, @"^[0-9.]+/\d{1,2}$", RegexOptions.CultureInvariant))
            {
                var slash = value.LastIndexOf('/');
                if (slash <= 0 || !int.TryParse(value[(slash + 1)..], out var p) || p is < 8 or > 32)
                    throw InvalidRule(value);
                var range = Ipv4RouteCalculator.ParseIpOrCidr(value);
                if (IsUnsafeIpv4(range.Start)) throw InvalidRule(value);
                // The stored value is the start address from the calculator's range plus the
                // parsed prefix.
                normalized = Ipv4RouteCalculator.ToIpv4(range.Start) + "/" + p.ToString();
                type = "cidr";
            }
            else if (IPAddress.TryParse(value, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            {
                // The parsed address's string form is converted back to a number, so the stored
                // value is the canonical dotted form.
                var numeric = Ipv4RouteCalculator.ParseIpv4(ip.ToString());
                if (IsUnsafeIpv4(numeric)) throw InvalidRule(value);
                normalized = Ipv4RouteCalculator.ToIpv4(numeric);
                type = "ip";
            }
            else
            {
                normalized = NormalizeDomainInput(value);
                type = "domain";
            }
            // The key joins type and value, so the same text under different types would be kept
            // as separate rules.
            var key = type + "|" + normalized;
            if (seen.Add(key)) result.Add(new SplitTunnelRuleDto { Type = type, Value = normalized, IncludeSubdomains = false });
        }
        return result;
    }

    private static bool IsUnsafeIpv4(ulong value) =>
        value == 0 || (value >= 0x7F000000UL && value <= 0x7FFFFFFFUL) || value >= 0xE0000000UL;

    /// <summary>
    /// Reduces a URL or host text to a lowercase ASCII domain, throwing the localized invalid-rule
    /// error for any failure inside.
    /// </summary>
    private static string NormalizeDomainInput(string raw)
    {
        var value = (raw ?? string.Empty).Trim();
        try
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var url) && !string.IsNullOrWhiteSpace(url.Host)) value = url.Host;
            else
            {
                // Otherwise the text is cut at the first /, ? or #, so Example.com:8080/x becomes
                // Example.com:8080 before the port check.
                var cut = value.Length;
                foreach (var ch in new[] { '/', '?', '#' }) { var i = value.IndexOf(ch); if (i >= 0) cut = Math.Min(cut, i); }
                value = value[..cut];
                var colon = value.LastIndexOf(':');
                // A number after the last colon is taken as a port: 8080 is removed, while 0 or
                // 70000 make the rule invalid.
                if (colon > 0 && int.TryParse(value[(colon + 1)..], out var port))
                {
                    if (port is < 1 or > 65535) throw new FormatException("Invalid port.");
                    value = value[..colon];
                }
            }
            if (value.StartsWith("*.", StringComparison.Ordinal) || value.Contains('*')) throw new FormatException("Wildcards are not supported.");
            value = value.Trim().TrimEnd('.');
            // IdnMapping converts international names to their ASCII form; the result must be a
            // DNS host name with at least one dot and no more than 253 characters.
            var ascii = new IdnMapping().GetAscii(value).ToLowerInvariant();
            if (Uri.CheckHostName(ascii) != UriHostNameType.Dns || !ascii.Contains('.') || ascii.Length > 253)
                throw new FormatException("Invalid domain.");
            return ascii;
        }
        catch
        {
            // Every internal error, including the FormatException cases above and IdnMapping
            // failures, becomes the same invalid-rule message showing the original input.
            throw InvalidRule(raw);
        }
    }

    private static InvalidOperationException InvalidRule(string raw) =>
        new(L("Invalid rule: ", "Некорректное правило: ", "Некоректне правило: ") + (raw ?? string.Empty).Trim());

    /// <summary>
    /// Appends parsed rules from the paste box to the editor list; a limit failure changes neither
    /// the list nor the text box.
    /// </summary>
    private void AddRulesButton_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !response.Editable) return;
        try
        {
            var parsed = ParseRules(BulkRulesTextBox.Text);
            if (parsed.Count == 0)
                throw new InvalidOperationException(L("Enter at least one rule.", "Введите хотя бы одно правило.", "Введіть хоча б одне правило."));
            // The set starts with the existing rules, so added keeps only new ones; ToList runs
            // the side-effecting Where exactly once.
            var existing = new HashSet<string>(ruleItems.Select(item => item.Type + "|" + item.Value), StringComparer.OrdinalIgnoreCase);
            // Example: the list holds a.com and the paste is a.com and b.com, so only b.com is
            // added and the status reports 1.
            var added = parsed.Where(rule => existing.Add(rule.Type + "|" + rule.Value)).ToList();
            var candidate = ruleItems.Select(item => new SplitTunnelRuleDto { Type = item.Type, Value = item.Value, IncludeSubdomains = false })
                .Concat(added).ToList();
            // The limit is checked on the combined list before any item is added.
            if (response.MaxRules > 0 && SystemSplitTunnelPolicy.CountCustomRules(candidate) > response.MaxRules)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                    L("Your plan allows up to {0} additional rules. Built-in hidden rules do not count.",
                        "Ваш тариф позволяет добавить до {0} собственных правил. Встроенные скрытые правила не учитываются.",
                        "Ваш тариф дозволяє додати до {0} власних правил. Вбудовані приховані правила не враховуються."),
                    response.MaxRules));
            }
            foreach (var rule in added) ruleItems.Add(new RuleEditorItem(rule.Type, rule.Value, true));
            // The paste box is cleared even when every rule was already present.
            BulkRulesTextBox.Clear();
            rulesView.Refresh();
            UpdateRuleSummary();
            StatusText.Text = added.Count > 0
                ? string.Format(CultureInfo.CurrentCulture,
                    L("Added rules: {0}. Click Save to apply them.",
                        "Добавлено правил: {0}. Нажмите «Сохранить», чтобы применить их.",
                        "Додано правил: {0}. Натисніть «Зберегти», щоб застосувати їх."),
                    added.Count)
                : L("These rules are already in the list.", "Эти правила уже есть в списке.", "Ці правила вже є у списку.");
        }
        catch (Exception ex)
        {
            StatusText.Text = SafeMessage(ex);
        }
    }

    /// <summary>
    /// Removes the rule bound to the clicked button's Tag; the change only reaches the server on
    /// Save.
    /// </summary>
    private void RemoveRuleButton_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !response.Editable) return;
        if (sender is Button button && button.Tag is RuleEditorItem item)
        {
            ruleItems.Remove(item);
            rulesView.Refresh();
            UpdateRuleSummary();
            StatusText.Text = L("Rule removed. Click Save to apply the change.",
                "Правило удалено. Нажмите «Сохранить», чтобы применить изменение.",
                "Правило видалено. Натисніть «Зберегти», щоб застосувати зміну.");
        }
    }

    /// <summary>
    /// Null checks cover TextChanged raised while the XAML is still loading, before the constructor
    /// assigns rulesView.
    /// </summary>
    private void RulesSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (RulesSearchBox == null || RulesSearchPlaceholderText == null || rulesView == null) return;
        RulesSearchPlaceholderText.Visibility = string.IsNullOrWhiteSpace(RulesSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        rulesView.Refresh();
        UpdateRuleSummary();
    }

    private void ClearRulesSearchButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing raises TextChanged, which refreshes the view and the summary.
        RulesSearchBox.Clear();
        RulesSearchBox.Focus();
    }

    private void BulkRulesTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (BulkRulesTextBox == null || BulkRulesPlaceholderText == null) return;
        BulkRulesPlaceholderText.Visibility = string.IsNullOrWhiteSpace(BulkRulesTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Empty search shows every rule; otherwise a rule matches when its value, internal type or
    /// localized label contains the text ignoring case, e.g. net matches CIDR rules through the
    /// English label Network.
    /// </summary>
    private bool FilterRule(object item)
    {
        if (item is not RuleEditorItem rule) return false;
        var query = (RulesSearchBox?.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(query)) return true;
        return rule.Value.Contains(query, StringComparison.OrdinalIgnoreCase)
               || rule.Type.Contains(query, StringComparison.OrdinalIgnoreCase)
               || rule.TypeLabel.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts use the filtered view for shown and the full list for total: 10 rules with 3 matching
    /// a search give Found: 3 of 10.
    /// </summary>
    private void UpdateRuleSummary()
    {
        var shown = rulesView?.Cast<object>().Count() ?? 0;
        var total = ruleItems.Count;
        var isSearching = !string.IsNullOrWhiteSpace(RulesSearchBox?.Text);
        RulesCountText.Text = isSearching
            ? string.Format(CultureInfo.CurrentCulture, L("Found: {0} of {1}", "Найдено: {0} из {1}", "Знайдено: {0} з {1}"), shown, total)
            : string.Format(CultureInfo.CurrentCulture, L("Rules: {0}", "Правил: {0}", "Правил: {0}"), total);
        // Nothing found is shown only while searching a non-empty list; an empty list always shows
        // the no-rules text.
        RulesEmptyText.Text = isSearching && total > 0
            ? L("Nothing found", "Ничего не найдено", "Нічого не знайдено")
            : L("No rules added", "Правила не добавлены", "Правила не додано");
        RulesEmptyText.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearRulesSearchButton.IsEnabled = isSearching;
    }

    /// <summary>
    /// Labels are recomputed on each read, so items only need to notify; the view is refreshed
    /// because the filter also matches on TypeLabel.
    /// </summary>
    private void RefreshRuleLanguage()
    {
        foreach (var item in ruleItems) item.NotifyLanguageChanged();
        rulesView?.Refresh();
    }

    /// <summary>
    /// Validates and builds the policy before setting busy, so a validation error only shows a
    /// message; the catch also clears busy after a failed request.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !response.Editable) return;
        try
        {
            var desired = BuildPolicyFromEditor();
            SetBusy(true, L("Saving settings...", "Сохранение настроек...", "Збереження налаштувань..."));
            // The server reply replaces local state in the lines below and must itself pass the
            // same checks as a load.
            var saved = await apiClient.SaveSplitTunnelingAsync(token, deviceId, desired);
            // The server reply replaces the local state and the cache, so the editor shows what
            // the server kept, after the same legacy handling and normalization as a load.
            response = saved;
            ApplyLegacyPremiumCompatibility(response);
            NormalizeVisibility(response);
            policyStore.Save(response);
            RenderPolicy();
            SetBusy(false, L("Settings saved. Reconnect VPN to apply them.",
                "Настройки сохранены. Переподключите VPN, чтобы применить их.",
                "Налаштування збережено. Перепідключіть VPN, щоб застосувати їх."));
        }
        catch (Exception ex)
        {
            SetBusy(false, SafeMessage(ex));
        }
    }

    /// <summary>
    /// Reloads without cache fallback, so a failure shows the hidden policy with saving disabled.
    /// </summary>
    private async void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (!busy) await LoadPolicyAsync(useCacheOnFailure: false);
    }

    /// <summary>
    /// Exports the editor state, not the last saved one, as indented JSON; validation errors from
    /// BuildPolicyFromEditor stop the export and show as status.
    /// </summary>
    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (!response.Editable || !response.RulesVisible) return;
        try
        {
            var policy = BuildPolicyFromEditor();
            // Every exported rule writes include_subdomains as false.
            var export = new
            {
                format = "jallaren-split-tunneling-v1",
                enabled = policy.Enabled,
                mode = policy.Mode,
                rules = policy.Rules.Select(rule => new { type = rule.Type, value = rule.Value, include_subdomains = false })
            };
            var dialog = new SaveFileDialog
            {
                Filter = "JSON (*.json)|*.json",
                FileName = "jallaren-split-tunneling-windows.json",
                AddExtension = true,
                DefaultExt = ".json"
            };
            if (dialog.ShowDialog(this) == true)
            {
                File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true }));
                StatusText.Text = L("JSON exported.", "JSON экспортирован.", "JSON експортовано.");
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = SafeMessage(ex);
        }
    }

    /// <summary>
    /// Replaces the editor rules, enabled flag and mode from a JSON file; nothing is sent until
    /// Save.
    /// </summary>
    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        if (!response.Editable || !response.RulesVisible) return;
        try
        {
            var dialog = new OpenFileDialog { Filter = "JSON (*.json)|*.json", Multiselect = false };
            if (dialog.ShowDialog(this) != true) return;
            var info = new FileInfo(dialog.FileName);
            // Files over 512 KiB are rejected, and a missing file gets the same too-large message.
            if (!info.Exists || info.Length > 512 * 1024)
                throw new InvalidOperationException(L("The JSON file is too large.", "Файл JSON слишком большой.", "Файл JSON завеликий."));
            using var document = JsonDocument.Parse(File.ReadAllText(dialog.FileName));
            var root = document.RootElement;
            var format = root.TryGetProperty("format", out var formatElement) ? formatElement.GetString() ?? string.Empty : string.Empty;
            // Two format identifiers are accepted; a missing format property counts as an empty
            // string and is rejected.
            if (format != "jallaren-split-tunneling-v1" && format != "jallaren-split-tunnel-v1")
                throw new InvalidOperationException(L("Unsupported JSON format.", "Неподдерживаемый формат JSON.", "Непідтримуваний формат JSON."));
            // A non-boolean enabled value makes GetBoolean throw, which is reported through the
            // catch.
            var enabled = root.TryGetProperty("enabled", out var enabledElement) && enabledElement.GetBoolean();
            var mode = root.TryGetProperty("mode", out var modeElement) ? modeElement.GetString() : "bypass_vpn";
            var lines = new List<string>();
            if (root.TryGetProperty("rules", out var rulesElement) && rulesElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in rulesElement.EnumerateArray())
                {
                    // Only each rule's value is read; ParseRules derives the type again and
                    // validates every value, and any invalid one aborts the whole import.
                    if (item.TryGetProperty("value", out var value) && !string.IsNullOrWhiteSpace(value.GetString())) lines.Add(value.GetString()!);
                }
            }
            var imported = ParseRules(string.Join(Environment.NewLine, lines));
            if (response.MaxRules > 0 && SystemSplitTunnelPolicy.CountCustomRules(imported) > response.MaxRules)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                    L("Your plan allows up to {0} additional rules. Built-in hidden rules do not count.",
                        "Ваш тариф позволяет добавить до {0} собственных правил. Встроенные скрытые правила не учитываются.",
                        "Ваш тариф дозволяє додати до {0} власних правил. Вбудовані приховані правила не враховуються."),
                    response.MaxRules));
            }
            EnabledCheckBox.IsChecked = enabled;
            // Unlike RenderPolicy, this comparison is case-sensitive; any other mode selects
            // bypass.
            ModeComboBox.SelectedIndex = mode == "only_vpn" ? 1 : 0;
            // The import replaces the list rather than merging with it.
            ReplaceRules(imported);
            StatusText.Text = L("JSON imported. Review the rules and click Save.",
                "JSON импортирован. Проверьте правила и нажмите «Сохранить».",
                "JSON імпортовано. Перевірте правила та натисніть «Зберегти».");
        }
        catch (Exception ex)
        {
            StatusText.Text = SafeMessage(ex);
        }
    }

    /// <summary>
    /// With an access mismatch the button reloads the policy; otherwise it opens the PREMIUM
    /// pricing page through the shell.
    /// </summary>
    private async void PremiumLockedButton_Click(object sender, RoutedEventArgs e)
    {
        if (accessSyncProblem)
        {
            await LoadPolicyAsync(useCacheOnFailure: false);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(AppSettings.PricingUrlForPlan("premium")) { UseShellExecute = true });
        }
        catch
        {
            // When the page cannot be opened, the status text tells the user where to choose
            // PREMIUM.
            StatusText.Text = L("Open jallaren.example and choose PREMIUM.", "Откройте jallaren.example и выберите PREMIUM.", "Відкрийте jallaren.example і виберіть PREMIUM.");
        }
    }

    /// <summary>
    /// Editing is enabled only when not busy and the current response is editable.
    /// </summary>
    private void SetBusy(bool value, string message)
    {
        busy = value;
        StatusText.Text = message;
        ReloadButton.IsEnabled = !value;
        SetEditorEnabled(!value && response.Editable);
    }

    /// <summary>
    /// Export also needs visible rules; search stays usable in every state, and each item's CanEdit
    /// follows the same flag.
    /// </summary>
    private void SetEditorEnabled(bool enabled)
    {
        EditorCard.Opacity = 1;
        EnabledCheckBox.IsEnabled = enabled;
        ModeComboBox.IsEnabled = enabled;
        BulkRulesTextBox.IsEnabled = enabled;
        AddRulesButton.IsEnabled = enabled;
        SaveButton.IsEnabled = enabled;
        ImportButton.IsEnabled = enabled;
        ExportButton.IsEnabled = enabled && response.RulesVisible;
        foreach (var item in ruleItems) item.CanEdit = enabled;
        RulesSearchBox.IsEnabled = true;
        ClearRulesSearchButton.IsEnabled = !string.IsNullOrWhiteSpace(RulesSearchBox.Text);
        UpdateRuleSummary();
    }

    /// <summary>
    /// Any type other than ip or cidr, including null, is treated as domain.
    /// </summary>
    private static string NormalizeRuleType(string type) =>
        string.Equals(type, "ip", StringComparison.OrdinalIgnoreCase) ? "ip" :
        string.Equals(type, "cidr", StringComparison.OrdinalIgnoreCase) ? "cidr" : "domain";
    /// <summary>
    /// Uses the generic localized error text when an exception has no message.
    /// </summary>
    private static string SafeMessage(Exception exception) => string.IsNullOrWhiteSpace(exception.Message)
        ? AppLanguageService.T("error.generic") : exception.Message.Trim();

    /// <summary>
    /// Chooses the text for the current language code at call time; any code other than ru or uk
    /// gets English.
    /// </summary>
    private static string L(string en, string ru, string uk) => AppLanguageService.CurrentLanguage switch
    {
        "ru" => ru,
        "uk" => uk,
        _ => en
    };

    /// <summary>
    /// A row in the rule list: type and value are fixed, CanEdit notifies the binding, and the
    /// labels are computed in the current language on each read.
    /// </summary>
    private sealed class RuleEditorItem : INotifyPropertyChanged
    {
        private bool canEdit;

        public RuleEditorItem(string type, string value, bool editable)
        {
            Type = type;
            Value = value;
            canEdit = editable;
        }

        public string Type { get; }
        public string Value { get; }

        public bool CanEdit
        {
            get => canEdit;
            set
            {
                // Notifies only on a real change, so SetEditorEnabled can set every item without
                // flooding the binding.
                if (canEdit == value) return;
                canEdit = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanEdit)));
            }
        }
        public string TypeLabel => Type switch
        {
            "ip" => L("IP address", "IP-адрес", "IP-адреса"),
            "cidr" => L("Network", "Подсеть", "Підмережа"),
            _ => L("Domain", "Домен", "Домен")
        };

        public string RemoveLabel => L("Remove", "Удалить", "Видалити");

        /// <summary>
        /// Raised after a language change so bound labels are read again.
        /// </summary>
        public void NotifyLanguageChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeLabel)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoveLabel)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
