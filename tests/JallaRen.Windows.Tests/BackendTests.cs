/*
 * Runs JalvizoApiClient over real HTTP against the in-memory JallaRen API from the stubs folder,
 * hosted inside the test process. xUnit makes a new instance per test, so InitializeAsync starts a
 * fresh server with no accounts and DisposeAsync stops it. Each test also gets its own random
 * account key. The premium test then passes the server's saved policy through
 * SplitTunnelPolicyStore and SplitTunnelConfigTransformer to show the route a saved rule produces.
 */
using System.Net.Http.Json;
using JallaRen.Stubs;
using JallaRen.Windows.Models;
using JallaRen.Windows.Services;
using Microsoft.AspNetCore.Builder;

namespace JallaRen.Windows.Tests;

/// <summary>
/// JalvizoApiClient against the backend stand-in hosted in this process on a free loopback port.
/// </summary>
public class BackendTests : IAsyncLifetime
{
    private WebApplication server = null!;
    private JalvizoApiClient client = null!;
    private readonly string accountKey = Guid.NewGuid().ToString("N");

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; after StartAsync, Urls holds the one bound
        // address, which becomes the client's base address. The Warning level keeps startup logs
        // out of the test output.
        server = JallaRenApi.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        client = new JalvizoApiClient(server.Urls.Single());
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    /// <summary>
    /// Builds a policy of ip rules for device-1; the revision passed must equal the server's
    /// current one, 0 before any save, or the save is refused as a conflict.
    /// </summary>
    private static SplitTunnelPolicyDto Rules(long revision, params string[] addresses) => new()
    {
        DeviceId = "device-1",
        Platform = "windows",
        Enabled = true,
        Revision = revision,
        Rules = addresses.Select(address => new SplitTunnelRuleDto { Type = "ip", Value = address }).ToList()
    };

    [Fact]
    public async Task NewAccountSignsInUnpaidAndGetsTheLockedPolicy()
    {
        var session = await client.SignInAsync(accountKey, "device-1");
        Assert.False(session.Premium);
        Assert.Equal("FREE", session.PlanTitle);

        var policy = await client.GetSplitTunnelingAsync(session.Token, "device-1");
        Assert.True(policy.Available && policy.SystemDefault && policy.Policy.RulesRedacted);
        Assert.False(policy.Editable || policy.RulesVisible);
        Assert.Empty(policy.Policy.Rules);

        // A free account may not save: the server answers 403 and the client raises
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.SaveSplitTunnelingAsync(session.Token, "device-1", Rules(0, "203.0.113.7")));
    }

    [Fact]
    public async Task BlankKeyIsRefusedWithTheServersText()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SignInAsync(" ", "device-1"));
        // The client carries the server's error text into the exception message unchanged.
        Assert.Equal("Enter your account key.", error.Message);
    }

    [Fact]
    public async Task PremiumAccountSavesRulesThatTheTunnelThenRoutes()
    {
        // The body is sent as account_key, which the server's snake_case naming binds to
        // AccountKey; premium is set before sign-in so the session reports it.
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(server.Urls.Single() + "/stub/premium", new { account_key = accountKey })).EnsureSuccessStatusCode();
        var session = await client.SignInAsync(accountKey, "device-1");
        Assert.Equal((true, "PREMIUM"), (session.Premium, session.PlanTitle));
        var loaded = await client.GetSplitTunnelingAsync(session.Token, "device-1");
        Assert.True(loaded.Editable && loaded.RulesVisible);

        var saved = await client.SaveSplitTunnelingAsync(session.Token, "device-1", Rules(loaded.Policy.Revision, "203.0.113.7"));
        // A new policy has revision 0, so this save stores revision 1.
        Assert.Equal(loaded.Policy.Revision + 1, saved.Policy.Revision);
        Assert.Equal("203.0.113.7", Assert.Single((await client.GetSplitTunnelingAsync(session.Token, "device-1")).Policy.Rules).Value);
        // Reusing revision 0 after the server moved to 1 is rejected with 409 and its changed
        // elsewhere text.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.SaveSplitTunnelingAsync(session.Token, "device-1", Rules(loaded.Policy.Revision, "198.51.100.1")));
        Assert.Contains("changed elsewhere", stale.Message);

        // The editor caches what the server kept; the VPN start routes from that copy.
        new SplitTunnelPolicyStore(accountKey, "device-1").Save(saved);
        // ApplyAsync needs a full IPv4 tunnel and a DNS server, so the config is widened first;
        // the single ip rule then becomes a /32 route outside the tunnel.
        var config = SplitTunnelConfigTransformer.EnsureFullTunnel("[Interface]\nDNS = 10.66.0.1\n[Peer]\nAllowedIPs = 10.66.0.0/24\n");
        var result = await SplitTunnelConfigTransformer.ApplyAsync(config, new SplitTunnelPolicyStore(accountKey, "device-1").Load());
        Assert.Equal(["203.0.113.7/32"], result.DirectBypassRoutes);
    }
}
