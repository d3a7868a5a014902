/*
 * Gates a WPF app's startup: it checks Windows compatibility, keeps a single running instance,
 * then shows the main window and listens for later launches so it can bring that window forward.
 * On exit it removes the tray icon and disposes the single-instance service. Unhandled UI
 * exceptions are logged to a local file and shown to the user instead of ending the app.
 */
using System;
using System.IO;
using JallaRen.Windows.Services;

namespace JallaRen.Windows;

public partial class App : System.Windows.Application
{
    SingleInstanceService singleInstanceService;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        base.OnStartup(e);

        WindowsCompatibilityResult compatibility = WindowsCompatibilityService.Check();
        WindowsCompatibilityService.WriteDiagnostic(compatibility);
        if (!compatibility.IsSupported)
        {
            System.Windows.MessageBox.Show(compatibility.Message, "JallaRen", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            // Exit code -1 marks an unsupported system; returning here leaves
            // singleInstanceService null, which OnExit's null-conditional dispose allows for.
            Shutdown(-1);
            return;
        }

        singleInstanceService = new SingleInstanceService();
        if (!singleInstanceService.Acquire())
        {
            // A second launch only signals the running instance and then exits normally.
            SingleInstanceService.NotifyExistingInstance();
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        singleInstanceService.StartListener(() =>
        {
            // The listener callback is marshalled onto the UI thread, because WPF windows may only
            // be touched there.
            Dispatcher.Invoke(() =>
            {
                if (Current?.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.BringToFrontFromExternalStart();
                }
            });
        });
        window.Show();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // A failed tray cleanup is swallowed, so the service is still disposed and base.OnExit
        // still runs.
        try
        {
            if (Current?.MainWindow is MainWindow mainWindow)
            {
                mainWindow.CleanupTrayIcon();
            }
        }
        catch
        {
        }

        singleInstanceService?.Dispose();
        singleInstanceService = null;
        base.OnExit(e);
    }

    void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app running.
        e.Handled = true;
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRen", "logs");
            Directory.CreateDirectory(root);
            // Each error adds one line with a universal-format timestamp, the exception type name
            // and its message.
            File.AppendAllText(Path.Combine(root, "app-ui.log"), DateTimeOffset.Now.ToString("u") + " " + e.Exception.GetType().Name + ": " + e.Exception.Message + Environment.NewLine);
        }
        catch
        {
        }

        // Without a main window the error is only logged.
        if (Current?.MainWindow is MainWindow window)
        {
            window.ShowAppError(AppLanguageService.T("error.generic"));
        }
    }
}
