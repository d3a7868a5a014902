/*
 * Rewrites WireGuard config text so that split tunnel rules take effect, working line by line on
 * the [Interface] and [Peer] sections. PrepareAsync turns a policy response into a PreparedResult:
 * it resolves domain names to addresses, builds route lists, and stamps the result with a
 * fingerprint and a time. ApplyPrepared then sets the peer's AllowedIPs to a full tunnel and
 * returns, next to the config, the IPv4 routes that go outside the tunnel; ApplyAsync runs both
 * steps in order. EnsureFullTunnel is a separate path that forces a full tunnel, clamps the MTU
 * and can keep LAN ranges out. No mutable state is shared, and failures surface as
 * InvalidOperationException with a message in the current UI language.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using JallaRen.Windows.Models;

namespace JallaRen.Windows.Services;

/// <summary>
/// Transforms a VPN config using split tunnel rules whose domains are resolved
/// immediately before each VPN start.
/// </summary>
public static class SplitTunnelConfigTransformer
{
    /// <summary>
    /// Caps the CIDR count for only_vpn selections and for the complement computed from them; going
    /// over it throws rather than producing a huge route table.
    /// </summary>
    private const int MaxGeneratedRoutes = 4096;
    /// <summary>
    /// Caps the number of exact bypass routes produced in bypass_vpn mode.
    /// </summary>
    private const int MaxDirectRoutes = 4096;
    private const int CompatibilityMtu = 1280;

    /// <summary>
    /// IPv4 ranges that EnsureFullTunnel keeps off the tunnel when LAN access is allowed; each
    /// entry must be accepted by ParseIpOrCidr.
    /// </summary>
    private static readonly string[] LocalNetworkBypassIpv4Ranges =
    [
        "10.0.0.0/8",
        "100.64.0.0/10",
        "169.254.0.0/16",
        "172.16.0.0/12",
        "192.168.0.0/16",
        "224.0.0.0/4",
        "255.255.255.255/32"
    ];

    // More-specific prefixes supersede ::/0 in Windows and most route tables;
    // link-local routes stay untouched.
    private static readonly string[] LocalNetworkIpv6TunnelRoutes =
    [
        "::/1",
        "8000::/2",
        "c000::/3",
        "e000::/4",
        "f000::/5",
        "f800::/6",
        "fc00::/7",
        "fe00::/9",
        "fec0::/10"
    ];

    /// <summary>
    /// Same as the two-argument overload with LAN access off, so no local ranges are carved out.
    /// </summary>
    public static string EnsureFullTunnel(string configText) => EnsureFullTunnel(configText, false);

    /// <summary>
    /// Sets the peer to a full tunnel with a safe MTU and, when the user allows LAN access,
    /// keeps local network ranges outside the tunnel.
    /// </summary>
    public static string EnsureFullTunnel(string configText, bool allowLocalNetwork)
    {
        // Null, empty and whitespace-only input comes back unchanged, with no exception.
        if (string.IsNullOrWhiteSpace(configText)) return configText;

        var transformed = EnsurePeerAllowedIps(configText, "0.0.0.0/0, ::/0");
        // Runs after AllowedIPs is set, so a config that EnsurePeerAllowedIps rejects throws
        // before the MTU is touched.
        transformed = EnsureMaximumInterfaceMtu(transformed, CompatibilityMtu);
        if (!allowLocalNetwork) return transformed;
        return ApplyLocalNetworkBypass(transformed);
    }

    /// <summary>
    /// Keeps RFC 1918/CGNAT/link-local/multicast IPv4 addresses outside WireGuard. IPv6 link-local
    /// remains native because fe80::/10 is not captured by the IPv6 tunnel routes.
    /// </summary>
    private static string ApplyLocalNetworkBypass(string configText)
    {
        // The local ranges are passed through Complement, then merged with the VPN DNS addresses,
        // and the result becomes the peer's IPv4 AllowedIPs.
        var bypass = Ipv4RouteCalculator.Complement(LocalNetworkBypassIpv4Ranges.Select(Ipv4RouteCalculator.ParseIpOrCidr).ToList());
        bypass.AddRange(ParseInterfaceDnsRoutes(configText)); // corporate split-DNS may live in RFC 1918
        var bypassCidrs = Ipv4RouteCalculator.ToCidrs(Ipv4RouteCalculator.Merge(bypass));
        // Read before AllowedIPs is overwritten, because the IPv6 part of the new list is rebuilt
        // from the peer's current IPv6 entries.
        var ipv6Allowed = ParsePeerIpv6AllowedRoutes(configText);
        bool fullIpv6Tunnel = false;
        foreach (var route in ipv6Allowed)
        {
            // A ::/0 entry is replaced by the fixed prefix list instead of being copied, so LAN
            // traffic that ::/0 would capture is not pulled into the tunnel.
            if (string.Equals(route.Trim(), "::/0", StringComparison.OrdinalIgnoreCase))
            {
                bypassCidrs.AddRange(LocalNetworkIpv6TunnelRoutes);
                fullIpv6Tunnel = true;
            }
            else bypassCidrs.Add(route);
        }
        // A peer with no IPv6 entries at all still gets the fixed prefix list.
        if (!fullIpv6Tunnel && ipv6Allowed.Count == 0)
            bypassCidrs.AddRange(LocalNetworkIpv6TunnelRoutes);
        // With nothing to write, the config is returned as it came in rather than given an empty
        // AllowedIPs.
        if (bypassCidrs.Count == 0) return configText;
        return EnsurePeerAllowedIps(configText, string.Join(", ", bypassCidrs));
    }

    internal static string EnsureMaximumInterfaceMtu(string configText, int maximumMtu)
    {
        // MTU values outside 576 to 1500 are treated as invalid, and the text is returned
        // unchanged.
        if (string.IsNullOrWhiteSpace(configText) || maximumMtu < 576 || maximumMtu > 1500) return configText;

        // Both CRLF and lone CR are normalised to LF before splitting, so the section matching
        // sees the same lines on every platform.
        var lines = configText.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n').ToList();
        bool inInterfaceSection = false;
        bool sawInterface = false;
        bool sawConfiguredMtu = false;
        var updatedLines = new List<string>(lines.Count + 1);
        foreach (var originalLine in lines)
        {
            var line = originalLine.Trim();
            bool isSection = line.StartsWith('[') && line.EndsWith(']');
            if (isSection)
            {
                // An [Interface] section that ended without an MTU line gets one appended just
                // before the next header.
                if (inInterfaceSection && !sawConfiguredMtu)
                {
                    updatedLines.Add($"MTU = {maximumMtu}");
                    sawConfiguredMtu = true;
                }

                inInterfaceSection = line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase);
                sawInterface |= inInterfaceSection;
                updatedLines.Add(originalLine);
                continue;
            }

            if (inInterfaceSection)
            {
                int split = line.IndexOf('=');
                // Only a key of exactly MTU (any case) matches; a line such as MTUX = 1 is copied
                // through unchanged.
                if (split > 0 && line[..split].Trim().Equals("MTU", StringComparison.OrdinalIgnoreCase))
                {
                    string value = line[(split + 1)..].Trim();
                    int configuredMtu = maximumMtu;
                    // The existing value can only go down. For example, with a maximum of 1280:
                    // 1420 becomes 1280, 1200 stays 1200, a non-number becomes 1280, and 500 falls
                    // below 576 on the next line and also becomes 1280.
                    if (int.TryParse(value, out int parsedMtu)) configuredMtu = Math.Min(parsedMtu, maximumMtu);
                    if (configuredMtu < 576) configuredMtu = maximumMtu;
                    updatedLines.Add($"MTU = {configuredMtu}");
                    sawConfiguredMtu = true;
                    continue;
                }
            }

            updatedLines.Add(originalLine);
        }

        // Covers an [Interface] section that is the last section in the file.
        if (inInterfaceSection && !sawConfiguredMtu)
        {
            updatedLines.Add($"MTU = {maximumMtu}");
            sawConfiguredMtu = true;
        }
        // Without an [Interface] section nothing is inserted, so the original text is returned
        // untouched.
        if (!sawInterface || !sawConfiguredMtu) return configText;

        var updated = string.Join("\n", updatedLines);
        // The rewritten text always uses LF line endings and ends with one, unlike
        // EnsurePeerAllowedIps, which uses Environment.NewLine.
        if (!updated.EndsWith('\n')) updated += "\n";
        return updated;
    }

    public static bool HasFullIpv4Tunnel(string configText)
    {
        var peerRoutes = ParsePeerAllowedIpv4Routes(configText);
        // Returns false when the config has no IPv4 AllowedIPs entries or does not have exactly
        // one [Peer] section.
        if (peerRoutes.Count == 0) return false;

        try
        {
            var ranges = Ipv4RouteCalculator.Merge(peerRoutes.Select(Ipv4RouteCalculator.ParseIpOrCidr).ToList());
            return ranges.Count == 1 && ranges[0] is { Start: 0, End: uint.MaxValue };
        }
        catch
        {
            // Any route that fails to parse makes the answer false instead of letting the
            // exception escape.
            return false;
        }
    }

    public static async Task<Result> ApplyAsync(string configText, SplitTunnelResponse? response, CancellationToken cancellationToken = default)
    {
        // Resolution may take a while and can be cancelled; ApplyPrepared itself is synchronous
        // and does no network work.
        var prepared = await PrepareAsync(response, cancellationToken).ConfigureAwait(false);
        return ApplyPrepared(configText, prepared);
    }

    public static async Task<PreparedResult> PrepareAsync(SplitTunnelResponse? response, CancellationToken cancellationToken = default)
    {
        // Computed before any checks, so even disabled or unavailable results carry a fingerprint
        // that IsUsable can check.
        var fingerprint = Fingerprint(response);
        // A null response gives Available false, so IsUsable rejects it. An available but disabled
        // policy gives Enabled false with empty route lists.
        if (response is null || !response.Available || !response.Policy.Enabled)
            return new PreparedResult(response?.Available == true, false, response?.Policy.Mode ?? "bypass_vpn", response?.Policy.Rules.Count ?? 0, 0, fingerprint, DateTimeOffset.UtcNow, Array.Empty<string>(), Array.Empty<string>(), false);

        var policy = response.Policy;
        var explicitRanges = new List<Ipv4RouteCalculator.Range>();
        var domains = new List<string>();
        foreach (var rule in policy.Rules)
        {
            // Rule types are compared trimmed and lower-cased. Types other than domain, ip and
            // cidr are ignored, as are rules with blank values.
            var type = (rule.Type ?? string.Empty).Trim().ToLowerInvariant();
            var value = (rule.Value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value)) continue;
            if (type == "domain")
            {
                var domain = NormalizeDomain(value);
                // A domain rule whose normalised value equals yadro.ru is skipped; Fingerprint
                // skips the same value, so the hash stays consistent with the rules actually used.
                if (!string.IsNullOrWhiteSpace(domain) && !string.Equals(domain, "yadro.ru", StringComparison.OrdinalIgnoreCase))
                    domains.Add(domain);
            }
            else if (type is "ip" or "cidr")
            {
                explicitRanges.Add(Ipv4RouteCalculator.ParseIpOrCidr(value));
            }
        }

        // A policy counts as system default either through the response flag or through a Source
        // value starting with system_default.
        bool systemDefaultPolicy = response.SystemDefault ||
                                   (policy.Source ?? string.Empty).StartsWith("system_default", StringComparison.OrdinalIgnoreCase);
        // For system default policies, domains under the shared CDN suffixes are not resolved at
        // all, and the 25-second timeout is passed with enforceTimeout set to false.
        var resolution = await Ipv4RouteCalculator.ResolveDomainsDetailedAsync(
            systemDefaultPolicy
                ? domains.Where(domain => !IsGenericSharedInfrastructureDomain(domain)).ToList()
                : domains,
            TimeSpan.FromSeconds(25), cancellationToken, enforceTimeout: !systemDefaultPolicy).ConfigureAwait(false);

        // Any mode other than only_vpn, including a null mode, is handled as bypass_vpn.
        if (!string.Equals(policy.Mode, "only_vpn", StringComparison.OrdinalIgnoreCase))
        {
            var routes = new List<string>();
            routes.AddRange(Ipv4RouteCalculator.ToCidrs(explicitRanges));
            // Route the exact resolved hostname addresses instead of expanding them to a shared
            // CDN/cloud edge range.
            routes.AddRange(BuildExactDomainHostRoutes(resolution, systemDefaultPolicy));
            // Routes are de-duplicated and sorted case-insensitively, so the same rules and DNS
            // answers give the same list in the same order.
            routes = routes.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase)
                           .OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
            // An empty bypass list is an error rather than a no-op, so the caller does not start
            // with split tunneling quietly doing nothing.
            if (routes.Count == 0) throw new InvalidOperationException(Text("Не найдено безопасных IPv4-маршрутов для раздельного туннелирования.", "No safe IPv4 routes were found for split tunneling."));
            if (routes.Count > MaxDirectRoutes) throw new InvalidOperationException(Text("Правила исключений создают слишком много прямых маршрутов. VPN будет включён в полном режиме.", "The exclusion rules create too many direct routes. Full VPN mode is used."));
            // In bypass mode SelectedCidrs is empty and DirectBypassRoutes carries the routes,
            // which is the shape IsUsable accepts through its last condition.
            return new PreparedResult(true, true, "bypass_vpn", policy.Rules.Count, resolution.UnresolvedDomains.Count, fingerprint, DateTimeOffset.UtcNow, Array.Empty<string>(), routes, true);
        }

        var selected = new List<Ipv4RouteCalculator.Range>();
        selected.AddRange(explicitRanges);
        selected.AddRange(resolution.Ranges);
        // Explicit CIDRs and resolved ranges are merged first, so overlapping rules collapse
        // before the route cap is checked.
        selected = Ipv4RouteCalculator.Merge(selected);
        if (selected.Count == 0) throw new InvalidOperationException(Text("Не найдено допустимых IPv4-маршрутов для раздельного туннелирования.", "No valid IPv4 routes were found for split tunneling."));
        var selectedCidrs = Ipv4RouteCalculator.ToCidrs(selected);
        if (selectedCidrs.Count == 0 || selectedCidrs.Count > MaxGeneratedRoutes)
            throw new InvalidOperationException(Text("Правила создают слишком много маршрутов. Объедините IP-адреса в подсети CIDR.", "The rules generate too many routes. Combine IP addresses into CIDR networks."));

        return new PreparedResult(true, true, "only_vpn", policy.Rules.Count, resolution.UnresolvedDomains.Count, fingerprint, DateTimeOffset.UtcNow, selectedCidrs, Array.Empty<string>(), false);
    }

    public static Result ApplyPrepared(string configText, PreparedResult? prepared)
    {
        // Missing config, a missing result, or a disabled or unavailable result returns the config
        // unchanged with zero counts and no direct routes.
        if (string.IsNullOrWhiteSpace(configText) || prepared is null || !prepared.Available || !prepared.Enabled)
            return new Result(configText, 0, 0, 0, Array.Empty<string>(), false);

        if (prepared.UsesWindowsDirectRoutes)
        {
            var dnsRoutes = ParseInterfaceDnsRoutes(configText);
            // Both modes need at least one IPv4 DNS entry in [Interface]; without one they throw
            // instead of building routes that could leave the resolver unreachable.
            if (dnsRoutes.Count == 0) throw new InvalidOperationException(Text("Не удалось безопасно проложить маршрут к DNS VPN. Используется полный VPN.", "The VPN DNS route could not be secured. Full VPN mode is used."));
            // Never try to remove (or leave a second interface route for) the VPN resolver.
            var directCidrs = Ipv4RouteCalculator.ToCidrs(SubtractRanges(prepared.DirectBypassRoutes.Where(value => !string.IsNullOrWhiteSpace(value)).Select(Ipv4RouteCalculator.ParseIpOrCidr).ToList(), dnsRoutes));
            if (directCidrs.Count == 0 || directCidrs.Count > MaxDirectRoutes)
                throw new InvalidOperationException(Text("Правила исключений создают небезопасный или слишком большой набор маршрутов. Используется полный VPN.", "The exclusion rules create an unsafe or excessive route set. Full VPN mode is used."));
            // The tunnel stays full in AllowedIPs, and the split is carried only by the returned
            // direct route list.
            return new Result(EnsurePeerAllowedIps(configText, "0.0.0.0/0, ::/0"), prepared.AppliedRules, directCidrs.Count, prepared.UnresolvedDomains, directCidrs, true);
        }

        var selected = new List<Ipv4RouteCalculator.Range>();
        foreach (var cidr in prepared.SelectedCidrs)
            if (!string.IsNullOrWhiteSpace(cidr))
                selected.Add(Ipv4RouteCalculator.ParseIpOrCidr(cidr));

        var dns = ParseInterfaceDnsRoutes(configText);
        if (dns.Count == 0) throw new InvalidOperationException(Text("Не удалось безопасно проложить маршрут к DNS VPN. Используется полный VPN.", "The VPN DNS route could not be secured. Full VPN mode is used."));
        // DNS addresses are added to the selected set, so they stay inside the tunnel and never
        // appear in the complement below.
        selected.AddRange(dns);
        selected = Ipv4RouteCalculator.Merge(selected);

        // The direct routes are the complement of the tunnel-only set: everything not selected and
        // not a DNS address goes outside the tunnel.
        var direct = Ipv4RouteCalculator.ToCidrs(Ipv4RouteCalculator.Complement(selected));
        if (direct.Count == 0 || direct.Count > MaxGeneratedRoutes)
            throw new InvalidOperationException(Text("Правила создают слишком много прямых маршрутов. Используется полный VPN.", "The rules create too many direct routes. Full VPN mode is used."));

        return new Result(EnsurePeerAllowedIps(configText, "0.0.0.0/0, ::/0"), prepared.AppliedRules, direct.Count, prepared.UnresolvedDomains, direct, true);
    }

    // Hashes only normalized policy inputs and the revision.
    public static string Fingerprint(SplitTunnelResponse? response)
    {
        // Fields are separated by '|' and each rule line ends with '\n', so adjacent fields cannot
        // run together into the same string.
        var builder = new StringBuilder();
        if (response is null)
        {
            builder.Append("null");
        }
        else
        {
            builder.Append(response.Available).Append('|')
                   .Append(response.SystemDefault).Append('|')
                   .Append(response.Policy.Enabled).Append('|')
                   .Append(response.Policy.Mode).Append('|')
                   .Append(response.Policy.Revision).Append('|');
            // Rules are trimmed, lower-cased, de-duplicated and sorted, so reordering or repeating
            // rules does not change the hash.
            foreach (var value in response.Policy.Rules.Where(rule => rule is not null)
                .Select(rule => new { Type = (rule.Type ?? string.Empty).Trim().ToLowerInvariant(), Value = (rule.Value ?? string.Empty).Trim().ToLowerInvariant() })
                .Where(item => !string.IsNullOrWhiteSpace(item.Type) && !string.IsNullOrWhiteSpace(item.Value) && !(item.Type == "domain" && item.Value == "yadro.ru"))
                .Select(item => item.Type + "|" + item.Value)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(item => item, StringComparer.Ordinal)) builder.Append(value).Append('\n');
        }
        // The result is a 64-character lowercase hex SHA-256 string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }

    // For system default policies an address shared by different registrable domains is ambiguous
    // and is not routed, so the whole CDN/cloud edge is not taken out of the tunnel.
    private static IReadOnlyList<string> BuildExactDomainHostRoutes(Ipv4RouteCalculator.DomainResolution resolution, bool systemDefaultPolicy)
    {
        // Keys are single IPv4 addresses stored as numbers; each value holds the
        // registrable-domain keys that resolved to that address.
        var selected = new Dictionary<ulong, HashSet<string>>();
        foreach (var domain in resolution.RangesByDomain)
        {
            var bundle = GetRegistrableDomainKey(domain.Key);
            // Only single-address ranges (Start equal to End) become host routes; wider ranges in
            // the resolution are ignored here.
            foreach (var range in domain.Value.Where(range => range.Start == range.End))
            {
                if (!selected.TryGetValue(range.Start, out var bundles)) selected[range.Start] = bundles = new(StringComparer.OrdinalIgnoreCase);
                bundles.Add(bundle);
            }
        }
        var routes = new List<string>();
        foreach (var pair in selected.OrderBy(item => item.Key))
            if (!systemDefaultPolicy || pair.Value.Count <= 1) routes.Add(Ipv4RouteCalculator.ToIpv4(pair.Key) + "/32");
        return routes;
    }

    private static string NormalizeDomain(string value)
    {
        // A leading "*." and a trailing dot are removed, so "*.Example.com." becomes
        // "example.com".
        var normalized = (value ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        if (normalized.StartsWith("*.", StringComparison.Ordinal)) normalized = normalized[2..];
        // Values that CheckHostName does not classify as a DNS name, such as IP literals, come
        // back as an empty string and are skipped by the caller.
        return Uri.CheckHostName(normalized) == UriHostNameType.Dns ? normalized : string.Empty;
    }

    private static readonly string[] SharedInfrastructureSuffixes =
    [
        "akamaized.net", "akamai.net", "edgekey.net", "edgesuite.net",
        "cloudfront.net", "fastly.net", "fastlylb.net", "azureedge.net", "cloudflare.net"
    ];

    private static bool IsGenericSharedInfrastructureDomain(string domain)
    {
        // Matches a suffix exactly or on a label boundary, so "x.cloudfront.net" matches and
        // "notcloudfront.net" does not.
        return SharedInfrastructureSuffixes.Any(suffix =>
            string.Equals(domain, suffix, StringComparison.OrdinalIgnoreCase) ||
            domain.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetRegistrableDomainKey(string domain)
    {
        var parts = domain.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Names with one or two labels are already the key, so "example.com" maps to itself.
        if (parts.Length <= 2) return domain;
        var suffix = parts[^2] + "." + parts[^1];
        if (suffix is "co.uk" or "org.uk" or "com.au" or "com.br" or "com.tr" or "com.ua" && parts.Length >= 3)
            return parts[^3] + "." + suffix;
        return suffix;
    }

    private static string EnsurePeerAllowedIps(string configText, string allowed)
    {
        var lines = configText.Replace("\r\n", "\n").Split('\n');
        // Exactly one [Peer] section is required; zero or several throw before anything is
        // rewritten.
        if (lines.Count(line => string.Equals(line.Trim(), "[Peer]", StringComparison.OrdinalIgnoreCase)) != 1)
            throw new InvalidOperationException(Text("Не удалось применить раздельное туннелирование к конфигурации VPN.", "Could not apply split tunneling to the VPN configuration."));

        var updated = new List<string>();
        bool inPeer = false;
        bool changed = false;
        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();
            // Header lines still go through the else branch below, so they are copied to the
            // output.
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                inPeer = string.Equals(trimmed, "[Peer]", StringComparison.OrdinalIgnoreCase);

            // The first AllowedIPs line of the peer is replaced. WireGuard adds up every
            // AllowedIPs line, so later ones in it are dropped.
            if (inPeer && Regex.IsMatch(trimmed, "^AllowedIPs\\s*=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                if (!changed) updated.Add("AllowedIPs = " + allowed);
                changed = true;
            }
            else updated.Add(rawLine);
        }

        // A peer with no AllowedIPs line throws instead of gaining a new one.
        if (!changed) throw new InvalidOperationException(Text("Не удалось применить раздельное туннелирование к конфигурации VPN.", "Could not apply split tunneling to the VPN configuration."));
        // The output is trimmed and ends with exactly one platform newline.
        return string.Join(Environment.NewLine, updated).Trim() + Environment.NewLine;
    }

    private static List<Ipv4RouteCalculator.Range> SubtractRanges(IEnumerable<Ipv4RouteCalculator.Range> source, IEnumerable<Ipv4RouteCalculator.Range> exclusions)
    {
        // Both inputs are merged first, so each exclusion is applied once to non-overlapping
        // ranges.
        var result = Ipv4RouteCalculator.Merge(source);
        foreach (var exclusion in Ipv4RouteCalculator.Merge(exclusions))
        {
            var next = new List<Ipv4RouteCalculator.Range>();
            foreach (var range in result)
            {
                if (exclusion.End < range.Start || exclusion.Start > range.End) { next.Add(range); continue; }
                // The Start > range.Start check keeps exclusion.Start - 1 from going below
                // range.Start and wrapping at zero.
                if (exclusion.Start > range.Start) next.Add(new Ipv4RouteCalculator.Range(range.Start, exclusion.Start - 1));
                // Likewise, End < range.End keeps End + 1 from overflowing past the top of the
                // range.
                if (exclusion.End < range.End) next.Add(new Ipv4RouteCalculator.Range(exclusion.End + 1, range.End));
            }
            result = next;
            // Stops early once everything has been removed; later exclusions could not change an
            // empty list.
            if (result.Count == 0) break;
        }
        return Ipv4RouteCalculator.Merge(result);
    }

    private static List<string> ParsePeerAllowedIpv4Routes(string configText)
    {
        var routes = new List<string>();
        bool inPeer = false;
        int peerCount = 0;
        foreach (var rawLine in (configText ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inPeer = string.Equals(line, "[Peer]", StringComparison.OrdinalIgnoreCase);
                if (inPeer) peerCount++;
                continue;
            }

            if (!inPeer) continue;
            int split = line.IndexOf('=');
            if (split <= 0 || !string.Equals(line[..split].Trim(), "AllowedIPs", StringComparison.OrdinalIgnoreCase)) continue;
            // Entries without a colon are taken as IPv4. Unlike the IPv6 reader, every AllowedIPs
            // line in the peer is collected.
            foreach (var route in line[(split + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!route.Contains(':')) routes.Add(route);
        }
        // Any peer count other than one yields an empty list, which HasFullIpv4Tunnel reads as
        // false.
        return peerCount == 1 ? routes : new List<string>();
    }

    private static List<string> ParsePeerIpv6AllowedRoutes(string configText)
    {
        var routes = new List<string>();
        bool inPeer = false;
        foreach (var rawLine in configText.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inPeer = string.Equals(line, "[Peer]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inPeer) continue;
            int split = line.IndexOf('=');
            if (split <= 0 || !string.Equals(line[..split].Trim(), "AllowedIPs", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var route in line[(split + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (route.Contains(':')) routes.Add(route);
            // Only the first AllowedIPs field of the peer is read.
            break;
        }
        return routes;
    }

    private static List<Ipv4RouteCalculator.Range> ParseInterfaceDnsRoutes(string configText)
    {
        var routes = new List<Ipv4RouteCalculator.Range>();
        bool inInterface = false;
        foreach (var rawLine in configText.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inInterface = string.Equals(line, "[Interface]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inInterface) continue;
            int split = line.IndexOf('=');
            if (split <= 0 || !string.Equals(line[..split].Trim(), "DNS", StringComparison.OrdinalIgnoreCase)) continue;
            // Any entry that ParseIpv4 rejects with an exception is skipped; the list holds only
            // single addresses, merged at the end.
            foreach (var value in line[(split + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                try
                {
                    var address = Ipv4RouteCalculator.ParseIpv4(value);
                    routes.Add(new Ipv4RouteCalculator.Range(address, address));
                }
                catch { }
            }
        }
        return Ipv4RouteCalculator.Merge(routes);
    }

    /// <summary>
    /// The first text is used when the UI language is "ru" or "uk", and the second for every other
    /// language.
    /// </summary>
    private static string Text(string ru, string en) => AppLanguageService.CurrentLanguage is "ru" or "uk" ? ru : en;

    public sealed record Result(string ConfigText, int AppliedRules, int GeneratedRoutes, int UnresolvedDomains, IReadOnlyList<string> DirectBypassRoutes, bool UsesWindowsDirectRoutes);

    /// <summary>
    /// Holds the outcome of PrepareAsync so ApplyPrepared can reuse it later without resolving
    /// names again.
    /// </summary>
    public sealed record PreparedResult(bool Available, bool Enabled, string Mode, int AppliedRules, int UnresolvedDomains, string Fingerprint, DateTimeOffset PreparedAt, IReadOnlyList<string> SelectedCidrs, IReadOnlyList<string> DirectBypassRoutes, bool UsesWindowsDirectRoutes)
    {
        // Prepared routes expire after 45 minutes so that DNS answers are rebuilt.
        public bool IsUsable => Available && !string.IsNullOrWhiteSpace(Fingerprint) &&
            DateTimeOffset.UtcNow - PreparedAt <= TimeSpan.FromMinutes(45) &&
            (!Enabled || SelectedCidrs.Count > 0 || DirectBypassRoutes.Count > 0);
    }
}
