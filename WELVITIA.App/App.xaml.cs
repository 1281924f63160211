/*
 * Runs the app as a single instance, creates and shows the main window, and writes a small JSON
 * diagnostic record when something fails. StartupPhase is a static marker that OnLaunched
 * advances, so Record can store how far launch got next to the stage where the exception surfaced.
 */
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace WELVITIA.App;

public partial class App : Application
{
    MainWindow window;

    public App()
    {
        InitializeComponent();
        // Every unhandled exception is marked handled. Before a window exists there is nothing to
        // report to, so the app exits; otherwise the window reports the failure.
        UnhandledException += (_, args) => {
            args.Handled = true;
            Record(window == null ? "launch_unhandled" : "ui_unhandled",
                   args.Exception);
            if (window == null) Exit();
            else window.ReportUnexpectedFailure();
        };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try {
            // A second activation is redirected to the instance that already
            // runs, which brings its window to the front.
            var instance = AppInstance.FindOrRegisterForKey("WELVITIA.UI");
            if (!instance.IsCurrent) {
                await instance.RedirectActivationToAsync(
                    AppInstance.GetCurrent().GetActivatedEventArgs());
                Exit();
                return;
            }
            StartupPhase = "create_window";
            // The local variable shadows the field, so the Activated handler captures this exact
            // window. The field is set right after so the exception handler can tell launch
            // failures from UI failures.
            MainWindow window = new();
            this.window = window;
            // A later activation is forwarded here, and showing the window is queued onto the
            // window's dispatcher queue.
            instance.Activated += (_, _) => window.DispatcherQueue.TryEnqueue(
                window.Show);
            window.Activate();
            StartupPhase = "window_active";
        } catch (Exception error) {
            Record("window_create", error);
            Exit();
        }
    }

    static void Record(string stage, Exception error)
    {
        // Any failure while writing is swallowed, so recording never raises a second exception
        // from inside the handler.
        try {
            var folder = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "VPN-RZ");
            Directory.CreateDirectory(folder);
            // Each call overwrites the same file, so only the latest failure is kept; HResult is
            // written as eight hex digits, e.g. -2146233088 becomes 80131500.
            File.WriteAllText(
                Path.Combine(folder, "diagnostic-state.json"),
                System.Text.Json.JsonSerializer.Serialize(new {
                    stage, phase = StartupPhase, error = error.GetType().Name,
                    hresult = error.HResult.ToString("X8")
                }));
        } catch {
        }
    }

    internal static string StartupPhase { get; set; } = "app_instance";
}
