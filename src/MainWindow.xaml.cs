using System.IO;
using System.Windows;
using JallaRen.Windows.Services;

namespace JallaRen.Windows;

/// <summary>
/// Signs in, opens the split-tunneling editor and lives in the tray while minimised.
/// </summary>
public partial class MainWindow : Window
{
    private readonly JalvizoApiClient apiClient;
    private readonly string deviceId;
    private readonly System.Windows.Forms.NotifyIcon trayIcon;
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
}
