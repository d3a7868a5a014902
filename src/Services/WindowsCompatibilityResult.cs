namespace JallaRen.Windows.Services;

/// <summary>
/// The outcome of WindowsCompatibilityService.Check. Message is empty when IsSupported is true.
/// </summary>
public sealed record WindowsCompatibilityResult(
    bool IsSupported,
    string Message,
    string Architecture,
    int MajorVersion,
    int MinorVersion,
    int BuildNumber);
