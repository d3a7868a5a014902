/*
 * Puts stubs/bin first on PATH so the netsh and ipconfig calls made by
 * WindowsNetworkConsistencyService run the tools there, which append each command line to the file
 * named by JALLAREN_TOOL_LOG. The test then checks the three commands and their order. Both
 * variables change for the whole process and are not restored.
 */
using JallaRen.Windows.Services;

namespace JallaRen.Windows.Tests;

public class NetworkConsistencyTests
{
    [Fact]
    public async Task LeakProtectionAndDnsFlushRunTheWindowsTools()
    {
        var log = Path.GetTempFileName();
        var tools = TestSetup.RepositoryPath("stubs/bin");
        Environment.SetEnvironmentVariable("JALLAREN_TOOL_LOG", log);
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var network = new WindowsNetworkConsistencyService();

        await network.EnableIpv6LeakProtectionAsync();
        await network.DisableIpv6LeakProtectionAsync();
        await network.FlushDnsCacheAsync();

        Assert.Equal([
            "netsh.exe interface ipv6 set prefixpolicy ::ffff:0:0/96 60 4",
            "netsh.exe interface ipv6 set prefixpolicy ::ffff:0:0/96 35 4",
            "ipconfig.exe /flushdns"
        ], File.ReadAllLines(log));
    }
}
