/*
 * Holds fixed configuration: the service address, the news and update manifest endpoints, the
 * allowed update hosts, the tunnel name and refresh intervals in seconds. The page URLs are
 * properties that insert AppLanguageService.CurrentLanguage as a path segment on every read, so
 * they follow a later SetLanguage call.
 */
using System.Runtime.InteropServices;
using System.Windows;
using JallaRen.Windows.Models;
using JallaRen.Windows.Services;
namespace JallaRen.Windows.Services;
public static class AppSettings
{
    public const string AppName = "JallaRen";
    public const string BaseUrl = "https://jallaren.example";
    public const string NewsUrl = "https://jallaren.example/win_updates/news.php";
    /// <summary>
    /// Only Arm64 processes get the Arm64 manifest; x64, x86 and any other architecture get the x64
    /// one.
    /// </summary>
    public static string UpdateManifestUrl =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "https://jallaren.example/win_updates/update-arm64.xml"
            : "https://jallaren.example/win_updates/update-x64.xml";
    public const string Lang = "ru";
    public static string PricingUrl => BaseUrl + "/" + AppLanguageService.CurrentLanguage + "/pricing?device=windows";

    public static string PricingUrlForPlan(string planCode)
    {
        // Example: " Pro " becomes "pro" and is appended as the plan query parameter, while "a b"
        // would be escaped to "a%20b". Null or blank input returns the plain pricing URL.
        var escapedPlanCode = Uri.EscapeDataString((planCode ?? "").Trim().ToLowerInvariant());
        return string.IsNullOrWhiteSpace(escapedPlanCode)
            ? PricingUrl
            : PricingUrl + "&plan=" + escapedPlanCode;
    }

    public static string BalanceUrl => BaseUrl + "/" + AppLanguageService.CurrentLanguage + "/balance";
    public static string DownloadUrl => BaseUrl + "/" + AppLanguageService.CurrentLanguage + "/download";
    public static string ActivationUrl => BaseUrl + "/" + AppLanguageService.CurrentLanguage + "/activation";
    public static string AccountDeleteUrl => BaseUrl + "/" + AppLanguageService.CurrentLanguage + "/account-delete";
    public static string PaymentStatusUrl => BaseUrl + "/" + AppLanguageService.CurrentLanguage + "/payment-status";
    public static string AppVersion { get; } = typeof(AppSettings).Assembly.GetName().Version?.ToString(3) ?? "2.1.91";
    public static readonly string[] TrustedUpdateHosts = { "jallaren.example", "www.jallaren.example" };
    public const string TunnelName = "JallaRen";
    public const int CatalogRefreshSeconds = 60;
    public const int TrafficRefreshSeconds = 45;

}
