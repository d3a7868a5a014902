using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace JallaRen.Windows.Services;

/// <summary>
/// IPv4 address arithmetic for split tunneling. Addresses are numbers from 0 to 2^32 - 1 held in
/// ulong, so End + 1 never overflows.
/// </summary>
public static class Ipv4RouteCalculator
{
    private const ulong MaxAddress = uint.MaxValue;

    /// <summary>
    /// Both ends are included. For example, 10.0.0.0/30 is (167772160, 167772163).
    /// </summary>
    public readonly record struct Range(ulong Start, ulong End);

    /// <summary>
    /// Ranges holds every resolved address merged; RangesByDomain keeps each domain's own
    /// single-address ranges. A domain with no IPv4 answer is only in UnresolvedDomains.
    /// </summary>
    public sealed record DomainResolution(List<Range> Ranges, Dictionary<string, List<Range>> RangesByDomain, List<string> UnresolvedDomains);

    /// <summary>
    /// Accepts exactly four decimal parts from 0 to 255, such as "192.168.1.10". Anything else,
    /// including padding, signs or a missing part, throws FormatException.
    /// </summary>
    public static ulong ParseIpv4(string text)
    {
        var parts = (text ?? string.Empty).Split('.');
        if (parts.Length != 4) throw new FormatException("Invalid IPv4 address: " + text);
        ulong value = 0;
        foreach (var part in parts)
        {
            if (part.Length > 3 || !byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var octet))
                throw new FormatException("Invalid IPv4 address: " + text);
            value = (value << 8) | octet;
        }
        return value;
    }

    public static string ToIpv4(ulong value) =>
        string.Join('.', (value >> 24) & 0xFF, (value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);

    /// <summary>
    /// "a.b.c.d" is one address; "a.b.c.d/p" with p from 0 to 32 is the network, with the host
    /// bits cleared. For example, "10.1.2.3/8" gives 10.0.0.0-10.255.255.255.
    /// </summary>
    public static Range ParseIpOrCidr(string text)
    {
        var value = text ?? string.Empty;
        var slash = value.IndexOf('/');
        if (slash < 0)
        {
            var address = ParseIpv4(value);
            return new Range(address, address);
        }

        var prefixText = value[(slash + 1)..];
        if (prefixText.Length > 2 || !byte.TryParse(prefixText, NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) || prefix > 32)
            throw new FormatException("Invalid IPv4 network: " + text);
        var size = 1UL << (32 - prefix);
        var start = ParseIpv4(value[..slash]) & ~(size - 1);
        return new Range(start, start + size - 1);
    }

    /// <summary>
    /// Sorted by start, with overlapping and touching ranges joined into one.
    /// </summary>
    public static List<Range> Merge(IEnumerable<Range> ranges)
    {
        var result = new List<Range>();
        foreach (var range in ranges.OrderBy(range => range.Start))
        {
            if (result.Count > 0 && range.Start <= result[^1].End + 1)
            {
                if (range.End > result[^1].End) result[^1] = result[^1] with { End = range.End };
            }
            else result.Add(range);
        }
        return result;
    }

    /// <summary>
    /// Everything in 0.0.0.0-255.255.255.255 that the ranges do not cover.
    /// </summary>
    public static List<Range> Complement(IEnumerable<Range> ranges)
    {
        var result = new List<Range>();
        ulong next = 0;
        foreach (var range in Merge(ranges))
        {
            if (range.Start > next) result.Add(new Range(next, range.Start - 1));
            next = range.End + 1;
        }
        if (next <= MaxAddress) result.Add(new Range(next, MaxAddress));
        return result;
    }

    /// <summary>
    /// The fewest CIDR blocks that cover the ranges exactly. Each block is the largest one that
    /// starts aligned at the current address and does not run past the range's end.
    /// </summary>
    public static List<string> ToCidrs(IEnumerable<Range> ranges)
    {
        var result = new List<string>();
        foreach (var range in Merge(ranges))
        {
            var start = range.Start;
            while (start <= range.End)
            {
                var prefix = 32;
                while (prefix > 0)
                {
                    var size = 1UL << (33 - prefix);
                    if ((start & (size - 1)) != 0 || start + size - 1 > range.End) break;
                    prefix--;
                }
                result.Add(ToIpv4(start) + "/" + prefix.ToString(CultureInfo.InvariantCulture));
                start += 1UL << (32 - prefix);
            }
        }
        return result;
    }

    /// <summary>
    /// Looks up the A records of all domains at once. A failed or empty lookup counts as
    /// unresolved. With enforceTimeout, lookups still running when the timeout ends are abandoned
    /// and count as unresolved; without it, every lookup is awaited.
    /// </summary>
    public static async Task<DomainResolution> ResolveDomainsDetailedAsync(IEnumerable<string> domains, TimeSpan timeout, CancellationToken cancellationToken, bool enforceTimeout)
    {
        var lookups = domains.Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(domain => domain, domain => LookupAsync(domain, cancellationToken), StringComparer.OrdinalIgnoreCase);
        var all = Task.WhenAll(lookups.Values);
        if (enforceTimeout) await Task.WhenAny(all, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);
        // Each lookup's failure is read one by one below, so the combined task is only waited on.
        else await all.ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var ranges = new List<Range>();
        var rangesByDomain = new Dictionary<string, List<Range>>(StringComparer.OrdinalIgnoreCase);
        var unresolved = new List<string>();
        foreach (var (domain, lookup) in lookups)
        {
            var found = lookup.IsCompletedSuccessfully
                ? lookup.Result.Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(address => ParseIpv4(address.ToString())).Distinct().Select(address => new Range(address, address)).ToList()
                : new List<Range>();
            if (found.Count == 0)
            {
                unresolved.Add(domain);
                continue;
            }
            rangesByDomain[domain] = found;
            ranges.AddRange(found);
        }
        return new DomainResolution(Merge(ranges), rangesByDomain, unresolved);
    }

    // Async so that an argument error thrown by the resolver becomes a failed lookup.
    private static async Task<IPAddress[]> LookupAsync(string domain, CancellationToken cancellationToken) =>
        await Dns.GetHostAddressesAsync(domain, AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
}
