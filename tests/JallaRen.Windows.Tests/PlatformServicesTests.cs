/*
 * Checks the compatibility gate and the single-instance lock.
 */
using System.Globalization;
using JallaRen.Windows.Services;

namespace JallaRen.Windows.Tests;

public class PlatformServicesTests
{
    [Fact]
    public void CheckBlocksThisSystemWithThePlatformMessageAndLogsIt()
    {
        // The invariant UI culture makes the refusal message come out in English.
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        var result = WindowsCompatibilityService.Check();

        // The test expects the host running it not to pass the check, reporting build number 0.
        Assert.False(result.IsSupported);
        Assert.Equal("JallaRen for computers can only run on Windows.", result.Message);
        Assert.Equal(0, result.BuildNumber);

        WindowsCompatibilityService.WriteDiagnostic(result);
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRen", "logs", "compatibility.log");
        // WriteDiagnostic appends a line to compatibility.log under the local application data
        // folder; only the last line is checked.
        Assert.Contains("| supported=False | architecture=OS=", File.ReadAllLines(log)[^1]);
    }

    [Fact]
    public async Task SecondInstanceIsRefusedAndReachesTheFirst()
    {
        using var first = new SingleInstanceService();
        Assert.True(first.Acquire());
        var shown = new TaskCompletionSource();
        first.StartListener(() => shown.TrySetResult());

        using var second = new SingleInstanceService();
        Assert.False(second.Acquire());
        SingleInstanceService.NotifyExistingInstance();

        // The second instance fails to acquire and signals the first, whose listener completes the
        // task; the timeout turns a lost signal into a failure instead of a hang.
        await shown.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
