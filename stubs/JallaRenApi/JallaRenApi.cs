/*
 * Keeps accounts in memory, keyed by the trimmed account key and created on first use; every
 * sign-in adds a new random token for that account without dropping earlier ones. The
 * split-tunneling routes find the account from the Bearer header, and a save must come from a
 * premium account, carry the kept revision (0 before the first save) and hold at most 100 rules;
 * it is then stored with the revision plus one. Both dictionaries are shared by all requests and
 * touched only under a lock on accounts. Failures answer JSON with an error field.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace JallaRen.Stubs;

/// <summary>
/// Stand-in for the JallaRen backend (sign-in, billing and the Windows split-tunneling API), kept
/// in memory. Billing answers unpaid for every account; only a test's own POST stub/premium makes
/// an account premium.
/// </summary>
public static class JallaRenApi
{
    private const int PremiumMaxRules = 100;

    public sealed record SignInRequest(string? AccountKey, string? DeviceId);

    public sealed record Rule(string Type, string Value, bool IncludeSubdomains);

    public sealed record Policy(string DeviceId, string Platform, bool Enabled, string Mode, long Revision, string? Source, bool Locked, bool RulesRedacted, List<Rule>? Rules);

    public sealed record SplitTunnelAnswer(bool Available, bool SystemDefault, bool Editable, bool RulesVisible, bool PremiumEntitled, int MaxRules, Policy Policy);

    private sealed class Account
    {
        public bool Premium;
        public readonly Dictionary<string, Policy> PoliciesByDevice = new();
    }

    /// <summary>
    /// Hosts the API on the addresses given with --urls; tests pass http://127.0.0.1:0.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var accounts = new Dictionary<string, Account>();
        var accountsByToken = new Dictionary<string, Account>();

        app.MapPost("api/windows/sign-in", (SignInRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.AccountKey)) return Error(400, "Enter your account key.");
            lock (accounts)
            {
                var account = AccountOf(accounts, request.AccountKey);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                accountsByToken[token] = account;
                return Results.Json(new { token, premium = account.Premium, plan_title = account.Premium ? "PREMIUM" : "FREE" });
            }
        });

        // Billing's stand-in: nothing but this call, made by tests, turns an account premium.
        app.MapPost("stub/premium", (SignInRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.AccountKey)) return Error(400, "Enter your account key.");
            lock (accounts) AccountOf(accounts, request.AccountKey).Premium = true;
            return Results.NoContent();
        });

        app.MapGet("api/windows/split-tunneling", (HttpRequest http, [FromQuery(Name = "device_id")] string deviceId) =>
        {
            lock (accounts)
            {
                var account = AccountOfToken(accountsByToken, http);
                return account is null ? Error(401, "Sign in again.") : Results.Json(Answer(account, deviceId));
            }
        });

        app.MapPut("api/windows/split-tunneling", (HttpRequest http, [FromQuery(Name = "device_id")] string deviceId, Policy policy) =>
        {
            lock (accounts)
            {
                var account = AccountOfToken(accountsByToken, http);
                if (account is null) return Error(401, "Sign in again.");
                if (!account.Premium) return Error(403, "Split tunneling rules can be changed on PREMIUM.");
                var kept = account.PoliciesByDevice.GetValueOrDefault(deviceId);
                if (policy.Revision != (kept?.Revision ?? 0)) return Error(409, "The rules were changed elsewhere. Reload them and try again.");
                var rules = policy.Rules ?? [];
                if (rules.Count > PremiumMaxRules) return Error(400, $"Your plan allows up to {PremiumMaxRules} rules.");
                account.PoliciesByDevice[deviceId] = policy with
                {
                    DeviceId = deviceId, Platform = "windows", Revision = policy.Revision + 1, Source = "user",
                    Locked = false, RulesRedacted = false, Rules = rules
                };
                return Results.Json(Answer(account, deviceId));
            }
        });

        return app;
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static Account AccountOf(Dictionary<string, Account> accounts, string accountKey)
    {
        var key = accountKey.Trim();
        if (!accounts.TryGetValue(key, out var account)) accounts[key] = account = new Account();
        return account;
    }

    private static Account? AccountOfToken(Dictionary<string, Account> accountsByToken, HttpRequest http)
    {
        var header = http.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? accountsByToken.GetValueOrDefault(header["Bearer ".Length..]) : null;
    }

    /// <summary>
    /// Unpaid accounts get the locked system policy with its rules redacted; premium accounts get
    /// what they saved for this device, or an empty, disabled policy.
    /// </summary>
    private static SplitTunnelAnswer Answer(Account account, string deviceId)
    {
        if (!account.Premium)
            return new SplitTunnelAnswer(true, true, false, false, false, 0,
                new Policy(deviceId, "windows", true, "bypass_vpn", 0, "system_default", true, true, []));
        var saved = account.PoliciesByDevice.GetValueOrDefault(deviceId);
        return new SplitTunnelAnswer(true, saved is null, true, true, true, PremiumMaxRules,
            saved ?? new Policy(deviceId, "windows", false, "bypass_vpn", 0, "system_default", false, false, []));
    }
}
