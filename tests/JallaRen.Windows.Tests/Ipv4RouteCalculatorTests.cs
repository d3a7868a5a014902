/*
 * Checks the IPv4 range arithmetic: a range is an inclusive start and end address held as numbers,
 * and ToCidrs turns ranges back into aligned CIDR blocks.
 */
using JallaRen.Windows.Services;
using Range = JallaRen.Windows.Services.Ipv4RouteCalculator.Range;

namespace JallaRen.Windows.Tests;

public class Ipv4RouteCalculatorTests
{
    private static Range R(string cidr) => Ipv4RouteCalculator.ParseIpOrCidr(cidr);

    [Fact]
    public void ToCidrsCoversAnUnevenRangeWithTheFewestBlocks()
    {
        var range = new Range(Ipv4RouteCalculator.ParseIpv4("10.0.0.1"), Ipv4RouteCalculator.ParseIpv4("10.0.0.10"));
        // Ten addresses from .1 to .10: each block is the largest one aligned at its start that
        // still fits, giving sizes 1, 2, 4, 2 and 1.
        Assert.Equal(["10.0.0.1/32", "10.0.0.2/31", "10.0.0.4/30", "10.0.0.8/31", "10.0.0.10/32"], Ipv4RouteCalculator.ToCidrs([range]));
    }

    [Fact]
    public void MergeSortsAndJoinsOverlappingAndAdjacentRanges()
    {
        var merged = Ipv4RouteCalculator.Merge([R("10.0.1.0/24"), R("192.168.0.1"), R("10.0.0.0/24"), R("10.0.0.128/25")]);
        Assert.Equal(["10.0.0.0/23", "192.168.0.1/32"], Ipv4RouteCalculator.ToCidrs(merged));
    }

    [Fact]
    public void ComplementIsTheRestOfTheAddressSpace()
    {
        Assert.Equal(["128.0.0.0/1"], Ipv4RouteCalculator.ToCidrs(Ipv4RouteCalculator.Complement([R("0.0.0.0/1")])));
        Assert.Equal(["0.0.0.0/0"], Ipv4RouteCalculator.ToCidrs(Ipv4RouteCalculator.Complement([])));
        Assert.Empty(Ipv4RouteCalculator.Complement([R("0.0.0.0/0")]));
    }

    [Fact]
    public void ParseIpOrCidrClearsHostBits()
    {
        Assert.Equal(new Range(0x0A000000, 0x0AFFFFFF), R("10.1.2.3/8"));
        Assert.Equal("10.1.2.3", Ipv4RouteCalculator.ToIpv4(R("10.1.2.3").Start));
    }

    [Fact]
    public void MalformedAddressesAreRefused()
    {
        // Input is not trimmed, so a leading space fails just like a missing octet or a prefix
        // above 32.
        foreach (var text in new[] { "1.2.3", "256.1.1.1", "1.2.3.4.5", " 1.2.3.4", "1.2.3.-4", "1.2.3.4/33", "1.2.3.4/", "a.b.c.d" })
            Assert.Throws<FormatException>(() => R(text));
    }
}
