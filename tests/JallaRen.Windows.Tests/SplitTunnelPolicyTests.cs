/*
 * Checks the built-in policy that free accounts run, the count of rules a user added beyond it,
 * and the per-account, per-device cache of the last server answer.
 */
using JallaRen.Windows.Models;
using JallaRen.Windows.Services;

namespace JallaRen.Windows.Tests;

public class SplitTunnelPolicyTests
{
    [Fact]
    public void LoadHiddenIsALockedSystemPolicyThatRoutesTheBuiltInDomains()
    {
        var hidden = SystemSplitTunnelPolicy.LoadHidden();

        Assert.True(hidden.Available && hidden.SystemDefault && hidden.Policy.Enabled && hidden.Policy.Locked);
        Assert.False(hidden.Editable || hidden.RulesVisible);
        Assert.Equal(("bypass_vpn", "system_default"), (hidden.Policy.Mode, hidden.Policy.Source));
        Assert.Contains(hidden.Policy.Rules, rule => rule is { Type: "domain", Value: "gosuslugi.ru" });

        // Clearing the returned list does not change the next result, so each LoadHidden call
        // gives a fresh copy of its five rules.
        hidden.Policy.Rules.Clear();
        Assert.Equal(5, SystemSplitTunnelPolicy.LoadHidden().Policy.Rules.Count);
    }

    [Fact]
    public void CountCustomRulesLeavesOutBuiltInRulesAndRepeats()
    {
        // The padded, mixed-case first domain matches a built-in rule, and the third repeats the
        // second after trimming and case folding, so four rules count as two.
        var rules = new[] { ("domain", " VTB.ru"), ("domain", "example.com"), ("Domain", "EXAMPLE.com "), ("ip", "203.0.113.7") }
            .Select(rule => new SplitTunnelRuleDto { Type = rule.Item1, Value = rule.Item2 });

        Assert.Equal(2, SystemSplitTunnelPolicy.CountCustomRules(rules));
    }

    [Fact]
    public void StoreKeepsTheResponseForOneAccountAndDevice()
    {
        var account = Guid.NewGuid().ToString("N");
        var saved = new SplitTunnelResponse { Available = true, Editable = true, RulesVisible = true, MaxRules = 100 };
        saved.Policy.Revision = 4;
        saved.Policy.Rules.Add(new SplitTunnelRuleDto { Type = "domain", Value = "example.com" });

        // A new store instance reads back what another saved; a different device or account key
        // finds nothing and gives null.
        new SplitTunnelPolicyStore(account, "device-1").Save(saved);
        var loaded = new SplitTunnelPolicyStore(account, "device-1").Load();

        Assert.NotNull(loaded);
        Assert.Equal((true, 100, 4L), (loaded.Editable, loaded.MaxRules, loaded.Policy.Revision));
        Assert.Equal("example.com", Assert.Single(loaded.Policy.Rules).Value);
        Assert.Null(new SplitTunnelPolicyStore(account, "device-2").Load());
        Assert.Null(new SplitTunnelPolicyStore(account + "x", "device-1").Load());
    }
}
