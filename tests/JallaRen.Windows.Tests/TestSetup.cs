using System.Runtime.CompilerServices;

// AppLanguageService keeps the language in static state that several tests set.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JallaRen.Windows.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points LocalApplicationData at a fresh folder (XDG_DATA_HOME on Linux), so the cache,
    /// logs and device files land there and not in the user's profile.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var folder = Directory.CreateTempSubdirectory("jallaren-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    /// <summary>
    /// A file of this repository, found from the test build's output folder.
    /// </summary>
    internal static string RepositoryPath(string relativePath) =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..", relativePath));
}
