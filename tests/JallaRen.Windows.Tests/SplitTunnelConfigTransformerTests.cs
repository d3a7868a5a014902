using JallaRen.Windows.Models;
using JallaRen.Windows.Services;

namespace JallaRen.Windows.Tests;

public class SplitTunnelConfigTransformerTests
{
    /// <summary>
    /// AllowedIPs holds only the tunnel subnet and MTU is 1420, so a rewrite of either is visible.
    /// </summary>
    private const string Config = """
        [Interface]
        PrivateKey = cHJpdmF0ZQ==
        Address = 10.66.0.2/32
        DNS = 198.51.100.53
        MTU = 1420

        [Peer]
        PublicKey = cHVibGlj
        AllowedIPs = 10.66.0.0/24
        Endpoint = vpn.jallaren.example:51820
        """;

    /// <summary>
    /// Builds an enabled, editable user policy at revision 3 from the given type and value pairs.
    /// </summary>
    private static SplitTunnelResponse Policy(string mode, params (string Type, string Value)[] rules) => new()
    {
        Available = true,
        Editable = true,
        RulesVisible = true,
        Policy = new SplitTunnelPolicyDto
        {
            Enabled = true,
            Mode = mode,
            Revision = 3,
            Source = "user",
            Rules = rules.Select(rule => new SplitTunnelRuleDto { Type = rule.Type, Value = rule.Value }).ToList()
        }
    };

    private static bool Covers(IEnumerable<string> cidrs, string address)
    {
        var value = Ipv4RouteCalculator.ParseIpv4(address);
        // Ranges count as inclusive at both ends.
        return cidrs.Select(Ipv4RouteCalculator.ParseIpOrCidr).Any(range => range.Start <= value && value <= range.End);
    }

    private static string[] AllowedIps(string config) =>
        config.Split('\n').Single(line => line.StartsWith("AllowedIPs")).Split('=')[1].Split(',', StringSplitOptions.TrimEntries);

    [Fact]
    public void EnsureFullTunnelRoutesEverythingAndClampsTheMtu()
    {
        var full = SplitTunnelConfigTransformer.EnsureFullTunnel(Config);

        // Every route, IPv4 and IPv6, goes into the tunnel, and the MTU of 1420 is replaced by
        // 1280.
        Assert.Equal(["0.0.0.0/0", "::/0"], AllowedIps(full));
        Assert.Contains("MTU = 1280", full);
        Assert.DoesNotContain("1420", full);
        Assert.True(SplitTunnelConfigTransformer.HasFullIpv4Tunnel(full));
        Assert.False(SplitTunnelConfigTransformer.HasFullIpv4Tunnel(Config));
    }

    [Fact]
    public void EnsureFullTunnelWithLocalNetworkLeavesLocalRangesOutAndKeepsTheDnsServer()
    {
        // Moves the DNS server into a private range to show it stays tunnelled while its
        // neighbours on the local network do not. The IPv6 list drops ::/0 yet still lists
        // fc00::/7.
        var config = Config.Replace("DNS = 198.51.100.53", "DNS = 192.168.1.1");
        var allowed = AllowedIps(SplitTunnelConfigTransformer.EnsureFullTunnel(config, allowLocalNetwork: true));
        var ipv4 = allowed.Where(route => !route.Contains(':')).ToList();

        Assert.False(Covers(ipv4, "192.168.1.2"));
        Assert.False(Covers(ipv4, "10.1.2.3"));
        Assert.True(Covers(ipv4, "192.168.1.1"));
        Assert.True(Covers(ipv4, "8.8.8.8"));
        Assert.Contains("fc00::/7", allowed);
        Assert.DoesNotContain("::/0", allowed);
    }

    [Fact]
    public void HasFullIpv4TunnelAcceptsSplitHalvesAndRefusesSeveralPeers()
    {
        var halves = Config.Replace("AllowedIPs = 10.66.0.0/24", "AllowedIPs = 0.0.0.0/1, 128.0.0.0/1");
        Assert.True(SplitTunnelConfigTransformer.HasFullIpv4Tunnel(halves));
        Assert.False(SplitTunnelConfigTransformer.HasFullIpv4Tunnel(halves + "\n[Peer]\nAllowedIPs = 0.0.0.0/0\n"));
    }

    [Fact]
    public async Task BypassModeSendsRulesAroundTheTunnelButNotTheDnsServer()
    {
        var full = SplitTunnelConfigTransformer.EnsureFullTunnel(Config);
        var result = await SplitTunnelConfigTransformer.ApplyAsync(full,
            Policy("bypass_vpn", ("ip", "203.0.113.7"), ("cidr", "198.51.100.0/24"), ("domain", "localhost")));

        Assert.True(result.UsesWindowsDirectRoutes);
        Assert.True(SplitTunnelConfigTransformer.HasFullIpv4Tunnel(result.ConfigText));
        Assert.Contains("127.0.0.1/32", result.DirectBypassRoutes);
        Assert.Contains("203.0.113.7/32", result.DirectBypassRoutes);
        // The /24 rule contains the DNS server, so the bypass routes cover .52 but leave .53 out;
        // all three rules count as applied.
        Assert.True(Covers(result.DirectBypassRoutes, "198.51.100.52"));
        Assert.False(Covers(result.DirectBypassRoutes, "198.51.100.53"));
        Assert.Equal(3, result.AppliedRules);
    }

    [Fact]
    public async Task OnlyVpnModeSendsEverythingElseAroundTheTunnel()
    {
        var full = SplitTunnelConfigTransformer.EnsureFullTunnel(Config);
        var result = await SplitTunnelConfigTransformer.ApplyAsync(full, Policy("only_vpn", ("ip", "203.0.113.7")));

        Assert.True(result.UsesWindowsDirectRoutes);
        Assert.False(Covers(result.DirectBypassRoutes, "203.0.113.7"));
        Assert.False(Covers(result.DirectBypassRoutes, "198.51.100.53"));
        Assert.True(Covers(result.DirectBypassRoutes, "203.0.113.8"));
        Assert.Contains("0.0.0.0/1", result.DirectBypassRoutes);
    }

    [Fact]
    public async Task RefusesConfigsItCannotSecure()
    {
        // English is set so the word DNS in the refusal can be matched.
        AppLanguageService.SetLanguage("en");
        // Without a DNS line ApplyAsync refuses to route around the tunnel, and EnsureFullTunnel
        // refuses a config with a second peer.
        var noDns = SplitTunnelConfigTransformer.EnsureFullTunnel(Config.Replace("DNS = 198.51.100.53\n", ""));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SplitTunnelConfigTransformer.ApplyAsync(noDns, Policy("bypass_vpn", ("ip", "203.0.113.7"))));
        Assert.Contains("DNS", error.Message);

        Assert.Throws<InvalidOperationException>(() =>
            SplitTunnelConfigTransformer.EnsureFullTunnel(Config + "\n[Peer]\nAllowedIPs = 0.0.0.0/0\n"));
    }

    [Fact]
    public async Task DisabledPolicyLeavesTheConfigAlone()
    {
        var disabled = Policy("bypass_vpn", ("ip", "203.0.113.7"));
        disabled.Policy.Enabled = false;

        // A disabled policy returns the config text as given, even though it is not a full tunnel,
        // and adds no routes.
        var result = await SplitTunnelConfigTransformer.ApplyAsync(Config, disabled);

        Assert.Equal(Config, result.ConfigText);
        Assert.False(result.UsesWindowsDirectRoutes);
        Assert.Empty(result.DirectBypassRoutes);
    }

    [Fact]
    public void FingerprintIgnoresRuleOrderAndCaseButNotTheRevision()
    {
        // Reordering, case changes and a trailing space leave the fingerprint equal; a new
        // revision alone changes it.
        var first = Policy("bypass_vpn", ("domain", "Example.com"), ("ip", "203.0.113.7"));
        var reordered = Policy("bypass_vpn", ("ip", "203.0.113.7"), ("DOMAIN", "example.COM "));
        var newer = Policy("bypass_vpn", ("domain", "example.com"), ("ip", "203.0.113.7"));
        newer.Policy.Revision++;

        Assert.Equal(SplitTunnelConfigTransformer.Fingerprint(first), SplitTunnelConfigTransformer.Fingerprint(reordered));
        Assert.NotEqual(SplitTunnelConfigTransformer.Fingerprint(first), SplitTunnelConfigTransformer.Fingerprint(newer));
    }
}
