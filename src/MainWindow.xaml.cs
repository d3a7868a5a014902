using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using JallaRen.Windows.Services;
using Microsoft.Win32;

namespace JallaRen.Windows;

/// <summary>
/// Signs in, opens the split-tunneling editor, turns protection on and off and lives in the tray
/// while minimised. Protection runs WireGuard for Windows' tunnel service, so it needs Windows with
/// WireGuard installed and administrator rights.
/// </summary>
public partial class MainWindow : Window
{
    private readonly JalvizoApiClient apiClient;
    private readonly string deviceId;
    private readonly System.Windows.Forms.NotifyIcon trayIcon;
    private readonly WindowsNetworkConsistencyService network = new();
    // The direct routes added at the last connect, with the gateway they went through, so that
    // disconnect deletes exactly those.
    private readonly List<(string Cidr, int InterfaceIndex, string Gateway)> directRoutes = new();
    private string? accountKey;
    private string? token;
    private bool premium;
    private string? planTitle;

    public MainWindow()
    {
        InitializeComponent();
        AppLanguageService.SetLanguage(AppLanguageService.DetectSystemLanguage());
        var apiUrl = Environment.GetEnvironmentVariable("JALLAREN_API_URL");
        apiClient = new JalvizoApiClient(string.IsNullOrWhiteSpace(apiUrl) ? AppSettings.BaseUrl : apiUrl);
        deviceId = LoadDeviceId();

        trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = AppSettings.AppName,
            Visible = true
        };
        trayIcon.DoubleClick += (_, _) => BringToFrontFromExternalStart();
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized) Hide();
        };
        // The visual tree ApplyTo walks exists only from Loaded on.
        Loaded += async (_, _) =>
        {
            AppLanguageService.ApplyTo(this);
            EnableButton.IsEnabled = File.Exists(AppDataPath("imported.conf.dpapi"));
            await SignInWithSavedKeyAsync();
        };
    }

    public void BringToFrontFromExternalStart()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void CleanupTrayIcon()
    {
        trayIcon.Visible = false;
        trayIcon.Dispose();
    }

    public void ShowAppError(string message)
    {
        StatusText.Text = message;
    }

    private static string AppDataPath(string name)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRen");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    /// <summary>
    /// Written once as a new Guid, so the backend sees the same device on every start.
    /// </summary>
    private static string LoadDeviceId()
    {
        var path = AppDataPath("device-id");
        if (File.Exists(path))
        {
            var saved = File.ReadAllText(path).Trim();
            if (saved.Length > 0) return saved;
        }

        var created = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, created);
        return created;
    }

    private async Task SignInWithSavedKeyAsync()
    {
        var path = AppDataPath("account.dat");
        if (!File.Exists(path)) return;
        try
        {
            var savedKey = WindowsDataProtector.UnprotectFromBase64(File.ReadAllText(path));
            AccountKeyBox.Password = savedKey;
            await SignInAsync(savedKey, remember: false);
        }
        catch (Exception ex)
        {
            ShowAppError(ex.Message);
        }
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        await SignInAsync(AccountKeyBox.Password.Trim(), remember: true);
    }

    private async Task SignInAsync(string key, bool remember)
    {
        SignInButton.IsEnabled = false;
        try
        {
            var session = await apiClient.SignInAsync(key, deviceId);
            accountKey = key;
            token = session.Token;
            premium = session.Premium;
            planTitle = session.PlanTitle;
            PlanText.Text = AppLanguageService.Translate("Тариф: " + planTitle);
            StatusText.Text = string.Empty;
            // The key is kept user-scoped, so the next start signs in without asking.
            if (remember) File.WriteAllText(AppDataPath("account.dat"), WindowsDataProtector.ProtectToBase64(key));
        }
        catch (Exception ex)
        {
            ShowAppError(string.IsNullOrWhiteSpace(ex.Message) ? AppLanguageService.T("error.generic") : ex.Message);
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Without a sign-in the editor gets an empty token and shows the hidden built-in policy.
    /// </summary>
    private void SplitTunnelingButton_Click(object sender, RoutedEventArgs e)
    {
        new SplitTunnelingWindow(apiClient, token ?? "", deviceId, accountKey ?? "", premium, planTitle ?? "") { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The picked WireGuard config is kept machine-scope protected, because the tunnel service that
    /// reads it runs as LocalSystem.
    /// </summary>
    private async void ImportEnableButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "WireGuard (*.conf)|*.conf", Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var configText = File.ReadAllText(dialog.FileName);
            File.WriteAllBytes(AppDataPath("imported.conf.dpapi"),
                WindowsDataProtector.ProtectForLocalMachine(Encoding.UTF8.GetBytes(configText), AppSettings.TunnelName));
            EnableButton.IsEnabled = true;
            await ConnectAsync(configText);
        }
        catch (Exception ex)
        {
            ShowAppError(ex.Message);
        }
    }

    private async void EnableButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var protectedConfig = File.ReadAllBytes(AppDataPath("imported.conf.dpapi"));
            await ConnectAsync(Encoding.UTF8.GetString(WindowsDataProtector.UnprotectForLocalMachine(protectedConfig)));
        }
        catch (Exception ex)
        {
            ShowAppError(ex.Message);
        }
    }

    /// <summary>
    /// Routing uses the cached PREMIUM policy when the editor last saw one, else the built-in
    /// system list. A policy that can't be applied safely falls back to the full tunnel.
    /// </summary>
    private async Task ConnectAsync(string importedConfig)
    {
        var cached = new SplitTunnelPolicyStore(accountKey ?? "", deviceId).Load();
        var policy = cached is { Editable: true, RulesVisible: true } ? cached : SystemSplitTunnelPolicy.LoadHidden();
        var config = SplitTunnelConfigTransformer.EnsureFullTunnel(importedConfig, AllowLocalNetworkCheckBox.IsChecked == true);
        var warning = string.Empty;
        SplitTunnelConfigTransformer.Result result;
        try
        {
            result = await SplitTunnelConfigTransformer.ApplyAsync(config, policy);
        }
        catch (InvalidOperationException ex)
        {
            warning = ex.Message;
            result = new SplitTunnelConfigTransformer.Result(config, 0, 0, 0, Array.Empty<string>(), false);
        }

        await network.EnableIpv6LeakProtectionAsync();
        var tunnelPath = AppDataPath(AppSettings.TunnelName + ".conf.dpapi");
        File.WriteAllBytes(tunnelPath, WindowsDataProtector.ProtectForLocalMachine(Encoding.UTF8.GetBytes(result.ConfigText), AppSettings.TunnelName));
        var exitCode = await Task.Run(() => WindowsNetworkConsistencyService.RunHidden("wireguard.exe", "/installtunnelservice", tunnelPath));
        if (exitCode != 0)
            throw new InvalidOperationException(AppLanguageService.T("error.generic") + " (wireguard.exe: " + exitCode + ")");

        if (result.UsesWindowsDirectRoutes && SplitTunnelConfigTransformer.HasFullIpv4Tunnel(result.ConfigText))
            await Task.Run(() => AddDirectRoutes(result.DirectBypassRoutes));
        await network.FlushDnsCacheAsync();
        StatusText.Text = AppLanguageService.Translate("Подключено: " + AppSettings.TunnelName) +
                          (warning.Length > 0 ? Environment.NewLine + warning : string.Empty);
    }

    private async void DisableButton_Click(object sender, RoutedEventArgs e)
    {
        await Task.Run(() =>
        {
            WindowsNetworkConsistencyService.RunHidden("wireguard.exe", "/uninstalltunnelservice", AppSettings.TunnelName);
            foreach (var route in directRoutes)
                WindowsNetworkConsistencyService.RunHidden("netsh.exe", "interface", "ipv4", "delete", "route", route.Cidr, route.InterfaceIndex.ToString(), route.Gateway);
            directRoutes.Clear();
        });
        await network.DisableIpv6LeakProtectionAsync();
        await network.FlushDnsCacheAsync();
        StatusText.Text = string.Empty;
    }

    /// <summary>
    /// Direct routes go through the physical IPv4 default gateway: an interface that is up, not
    /// loopback or a tunnel, with an IPv4 gateway other than 0.0.0.0.
    /// </summary>
    private void AddDirectRoutes(IReadOnlyList<string> cidrs)
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up ||
                adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var properties = adapter.GetIPProperties();
            var gateway = properties.GatewayAddresses.Select(item => item.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any))?.ToString();
            if (gateway is null) continue;

            var index = properties.GetIPv4Properties().Index;
            foreach (var cidr in cidrs)
            {
                WindowsNetworkConsistencyService.RunHidden("netsh.exe", "interface", "ipv4", "add", "route", cidr, index.ToString(), gateway, "store=active");
                directRoutes.Add((cidr, index, gateway));
            }
            return;
        }
    }
}
