using JallaRen.Windows.Models;

namespace JallaRen.Windows.Services;

/// <summary>
/// The built-in exclusions every account gets. The window keeps them hidden; routing still uses
/// them when no PREMIUM policy is available.
/// </summary>
public static class SystemSplitTunnelPolicy
{
    private static readonly string[] BuiltInDomains =
    [
        "gosuslugi.ru",
        "nalog.gov.ru",
        "mos.ru",
        "sberbank.ru",
        "vtb.ru"
    ];

    /// <summary>
    /// A new response on each call, so callers may change it freely.
    /// </summary>
    public static SplitTunnelResponse LoadHidden() => new()
    {
        Available = true,
        SystemDefault = true,
        Editable = false,
        RulesVisible = false,
        MaxRules = 0,
        Policy = new SplitTunnelPolicyDto
        {
            Platform = "windows",
            Enabled = true,
            Mode = "bypass_vpn",
            Source = "system_default",
            Locked = true,
            Rules = BuiltInDomains.Select(domain => new SplitTunnelRuleDto { Type = "domain", Value = domain }).ToList()
        }
    };

    /// <summary>
    /// Distinct rules outside the built-in list. Type and value are trimmed and compared without
    /// case, so "Domain| VTB.ru" is built in and counts as nothing.
    /// </summary>
    public static int CountCustomRules(IEnumerable<SplitTunnelRuleDto> rules)
    {
        var builtIn = BuiltInDomains.Select(domain => "domain|" + domain).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return rules.Select(rule => (rule.Type ?? string.Empty).Trim() + "|" + (rule.Value ?? string.Empty).Trim())
            .Where(key => !builtIn.Contains(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }
}
