/*
 * Turns IPv6 leak protection on and off on Windows and flushes the DNS cache. Enabling raises the
 * precedence of the IPv4-mapped prefix policy through netsh, then installs an outbound firewall
 * block rule through the COM firewall API and reads it back to verify it. Disabling removes both
 * rule names and restores precedence 35. The three public operations run one at a time through a
 * shared semaphore and do their blocking work on a thread-pool task. Most failures are written to
 * a log file instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JallaRen.Windows.Services;

public sealed class WindowsNetworkConsistencyService
{
    /// <summary>
    /// Two names that differ only by a hyphen; install and removal both delete each name so that
    /// only one current rule exists.
    /// </summary>
    const string Ipv6LeakRuleName = "JallaRen-IPv6 Leak Protection";
    const string LegacyIpv6LeakRuleName = "JallaRen IPv6 Leak Protection";
    /// <summary>
    /// Bit flags that are ORed into FirewallProfilesAll, so the rule's Profiles value is 1 | 2 | 4
    /// = 7.
    /// </summary>
    const int FirewallProfileDomain = 0x1;
    const int FirewallProfilePrivate = 0x2;
    const int FirewallProfilePublic = 0x4;
    const int FirewallProfilesAll = FirewallProfileDomain | FirewallProfilePrivate | FirewallProfilePublic;
    const int FirewallActionBlock = 0;
    const int FirewallDirectionOutbound = 2;
    const int FirewallProtocolAny = 256;
    /// <summary>
    /// Comma-separated IPv6 CIDR blocks written into the rule's RemoteAddresses;
    /// ContainsExpectedIpv6BlockRanges splits this same string to check the rule after it is
    /// installed.
    /// </summary>
    const string Ipv6BlockedRemoteRanges = "::/1,8000::/2,c000::/3,e000::/4,f000::/5,f800::/6,fc00::/7,fe00::/9,fec0::/10";

    readonly string diagnosticLogPath;
    /// <summary>
    /// A single-permit semaphore, so enable, disable and flush never overlap, for example two
    /// firewall edits racing each other.
    /// </summary>
    readonly SemaphoreSlim operationLock = new(1, 1);

    public WindowsNetworkConsistencyService()
    {
        diagnosticLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JallaRen",
            "logs",
            "network-consistency.log");
    }

    /// <summary>
    /// Runs the steps in order: admin check, prefix policy, then firewall rule. A failure in one
    /// step is logged and the next step still runs.
    /// </summary>
    public async Task EnableIpv6LeakProtectionAsync()
    {
        await operationLock.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                try
                {
                    // A missing administrator role is only logged, so netsh and the firewall calls
                    // are still attempted and fail on their own if rights are lacking.
                    EnsureAdministrator();
                }
                catch (Exception adminException)
                {
                    WriteDiagnostic("enable-admin-check", adminException);
                }

                // Gives the IPv4-mapped prefix ::ffff:0:0/96 precedence 60 with label 4, so
                // address selection prefers IPv4 destinations over IPv6 ones.
                var policyResult = RunHidden("netsh.exe", "interface", "ipv6", "set", "prefixpolicy", "::ffff:0:0/96", "60", "4");
                if (policyResult != 0)
                {
                    WriteDiagnostic("enable-prefix-policy", new InvalidOperationException($"netsh exit code {policyResult}"));
                }

                try
                {
                    InstallAndVerifyIpv6BlockRule();
                }
                catch (Exception firewallException)
                {
                    WriteDiagnostic("enable-firewall-best-effort", firewallException);
                }
                // IPv6 firewall is best-effort only; protection should still be ON (prefixpolicy).
            });
        }
        catch (Exception exception)
        {
            // Catches anything that escapes the Task.Run body, so the returned task never faults.
            WriteDiagnostic("enable-unexpected-best-effort", exception);
            // Never throw from UI wiring — avoids killing Main thread and closing the app.
        }
        finally
        {
            operationLock.Release();
        }
    }

    /// <summary>
    /// Unlike enable, this runs no administrator check and has no outer catch; the inner catch and
    /// RunHidden keep the task from faulting.
    /// </summary>
    public async Task DisableIpv6LeakProtectionAsync()
    {
        await operationLock.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                try
                {
                    RemoveIpv6BlockRule();
                }
                catch (Exception exception)
                {
                    WriteDiagnostic("disable", exception);
                    // Never throw — the app must not tear on best-effort cleanup.
                }
                // Puts the default precedence of 35 back, even when removing the rule threw.
                // RunHidden never throws.
                RunHidden("netsh.exe", "interface", "ipv6", "set", "prefixpolicy", "::ffff:0:0/96", "35", "4");
            });
        }
        finally
        {
            operationLock.Release();
        }
    }

    /// <summary>
    /// The netsh-style exit code from ipconfig is discarded, so callers cannot tell whether the
    /// flush succeeded.
    /// </summary>
    public async Task FlushDnsCacheAsync()
    {
        await operationLock.WaitAsync();
        try
        {
            await Task.Run(() => RunHidden("ipconfig.exe", "/flushdns"));
        }
        finally
        {
            operationLock.Release();
        }
    }

    /// <summary>
    /// Throws when the COM types are missing, when an object cannot be created, or when the
    /// read-back rule does not match. A rule that fails the check is removed before the throw.
    /// </summary>
    static void InstallAndVerifyIpv6BlockRule()
    {
        dynamic? policy = null;
        dynamic? existingRules = null;
        dynamic? rule = null;
        dynamic? installedRule = null;

        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false)
                ?? throw new InvalidOperationException("Windows Firewall policy API is unavailable.");
            var ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule", throwOnError: false)
                ?? throw new InvalidOperationException("Windows Firewall rule API is unavailable.");

            policy = Activator.CreateInstance(policyType)
                ?? throw new InvalidOperationException("Windows Firewall policy could not be created.");
            existingRules = policy.Rules;
            // Removing first means Add does not stack a second rule with the same name, and the
            // read-back by name finds the rule that was just added.
            RemoveRuleIfPresent(existingRules, Ipv6LeakRuleName);
            // Remove the previous separate-case rule too so validation checks the exact firewall state.
            RemoveRuleIfPresent(existingRules, LegacyIpv6LeakRuleName);

            rule = Activator.CreateInstance(ruleType)
                ?? throw new InvalidOperationException("Windows Firewall rule could not be created.");
            rule.Name = Ipv6LeakRuleName;
            rule.Description = "Blocks non-local outbound IPv6 traffic while JallaRen is connected.";
            rule.Direction = FirewallDirectionOutbound;
            rule.Action = FirewallActionBlock;
            rule.Enabled = true;
            rule.Profiles = FirewallProfilesAll;
            rule.Protocol = FirewallProtocolAny;
            rule.RemoteAddresses = Ipv6BlockedRemoteRanges;
            existingRules.Add(rule);

            installedRule = existingRules.Item(Ipv6LeakRuleName);
            var installed = Convert.ToBoolean(installedRule.Enabled);
            var direction = Convert.ToInt32(installedRule.Direction);
            var action = Convert.ToInt32(installedRule.Action);
            var profiles = Convert.ToInt32(installedRule.Profiles);
            // A null RemoteAddresses becomes an empty string, which then fails the range check
            // instead of throwing.
            var remoteAddresses = (Convert.ToString(installedRule.RemoteAddresses) ?? string.Empty).Trim();

            if (!installed ||
                direction != FirewallDirectionOutbound ||
                action != FirewallActionBlock ||
                (profiles & FirewallProfilesAll) != FirewallProfilesAll ||
                !ContainsExpectedIpv6BlockRanges(remoteAddresses))
            {
                try
                {
                    existingRules.Remove(Ipv6LeakRuleName);
                }
                catch
                {
                    // Do not report a half-created rule as protected.
                }

                throw new InvalidOperationException(
                    "Windows Firewall did not preserve the verified IPv6 block rule.");
            }
        }
        finally
        {
            // Releases in the reverse order of acquisition; any value still null is skipped by
            // ReleaseComObject.
            ReleaseComObject(installedRule);
            ReleaseComObject(rule);
            ReleaseComObject(existingRules);
            ReleaseComObject(policy);
        }
    }

    /// <summary>
    /// Returns quietly when the firewall COM API or policy object is unavailable, so disabling
    /// works on systems where enabling could not install a rule.
    /// </summary>
    static void RemoveIpv6BlockRule()
    {
        dynamic? policy = null;
        dynamic? rules = null;

        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
            if (policyType is null)
            {
                return;
            }

            policy = Activator.CreateInstance(policyType);
            if (policy is null)
            {
                return;
            }

            rules = policy.Rules;
            RemoveRuleIfPresent(rules, Ipv6LeakRuleName);
            RemoveRuleIfPresent(rules, LegacyIpv6LeakRuleName);
        }
        finally
        {
            ReleaseComObject(rules);
            ReleaseComObject(policy);
        }
    }

    /// <summary>
    /// Swallows every exception from Remove, not only the one for a missing rule, so a real removal
    /// failure is also silent here.
    /// </summary>
    static void RemoveRuleIfPresent(dynamic rules, string ruleName)
    {
        try
        {
            rules.Remove(ruleName);
        }
        catch
        {
            // A missing rule is fine; cleanup is idempotent.
        }
    }

    /// <summary>
    /// Splits on commas or semicolons, trims the parts and compares them ignoring case. For
    /// example, "::/1; FC00::/7" lacks most of the expected blocks and returns false. Extra entries
    /// in the actual list do not cause a failure.
    /// </summary>
    static bool ContainsExpectedIpv6BlockRanges(string remoteAddresses)
    {
        var actual = remoteAddresses
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Ipv6BlockedRemoteRanges
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(actual.Contains);
    }

    /// <summary>
    /// Throws instead of returning a flag; the caller that enables protection turns the exception
    /// into a log entry.
    /// </summary>
    static void EnsureAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new InvalidOperationException("Administrator rights are required.");
        }
    }

    /// <summary>
    /// Appends one line per call, in the form "timestamp | operation | exception type | message",
    /// where the timestamp uses the round-trip "O" format. The file is written as UTF-8 without a
    /// byte-order mark, and the log directory is created on first use.
    /// </summary>
    void WriteDiagnostic(string operation, Exception exception)
    {
        try
        {
            var directory = Path.GetDirectoryName(diagnosticLogPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var line = DateTimeOffset.Now.ToString("O") + " | " + operation + " | " + exception.GetType().Name + " | " + exception.Message + Environment.NewLine;
            File.AppendAllText(diagnosticLogPath, line, new UTF8Encoding(false));
        }
        catch
        {
            // Diagnostics must never hide the VPN lifecycle.
        }
    }

    /// <summary>
    /// Skips null and non-COM values. FinalReleaseComObject drops the runtime wrapper's reference
    /// count to zero at once, instead of waiting for finalization.
    /// </summary>
    static void ReleaseComObject(object? value)
    {
        if (value is null || !Marshal.IsComObject(value))
        {
            return;
        }

        try
        {
            Marshal.FinalReleaseComObject(value);
        }
        catch
        {
            // Releasing is best-effort.
        }
    }

    /// <summary>
    /// Returns the tool's exit code, -2 after a timeout, or -1 when starting or waiting throws.
    /// ArgumentList passes each argument separately, so no manual quoting is needed.
    /// </summary>
    internal static int RunHidden(string fileName, params string[] arguments)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };

            foreach (var argument in arguments)
            {
                process.StartInfo.ArgumentList.Add(argument);
            }

            process.Start();
            // Waits at most 12,000 ms, which is 12 seconds, then tries to kill the whole process
            // tree. A kill failure is ignored and -2 is returned either way.
            if (!process.WaitForExit(12_000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Do not block the VPN lifecycle on external process cleanup.
                }

                return -2;
            }

            return process.ExitCode;
        }
        catch
        {
            // External tools are best-effort and must not disconnect VPN.
            return -1;
        }
    }
}
