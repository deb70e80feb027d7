/*
 * Starts the WPF app by routing unhandled exceptions from the UI dispatcher, the AppDomain and
 * unobserved tasks to one shared logger, reading command-line arguments into static fields, then
 * creating and showing the main window.
 */
using System.IO;
using System.Windows;

namespace ZalreRio;

public partial class App : Application
{
    public static string[] StartupFiles = Array.Empty<string>();
    public static bool SelfTest;
    public static string LogDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRio");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log(a.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, a) => { Log(a.Exception); a.SetObserved(); };
        // Arguments starting with "--" are switches; others are kept only if the file exists. Both
        // statics are set before MainWindow is built, so its constructor can read them.
        StartupFiles = e.Args.Where(a => !a.StartsWith("--") && File.Exists(a)).ToArray();
        SelfTest = e.Args.Contains("--selftest");
        var win = new MainWindow();
        MainWindow = win;
        win.Show();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception);
        // Marking it handled keeps the app running, and the empty catch stops a failing alert from
        // throwing again.
        e.Handled = true;
        try { UI.SkyDialog.Alert(MainWindow, "Something went wrong", e.Exception.Message + "\n\nYour project is still open. " +
            "An autosave is kept in the recovery folder."); } catch { }
    }

    public static void Log(Exception? ex)
    {
        if (ex == null) return;
        // Any failure while logging is swallowed, so logging can never throw from inside an
        // exception handler.
        try { Directory.CreateDirectory(LogDir); File.AppendAllText(Path.Combine(LogDir, "errors.log"),
            $"[{DateTime.Now:u}] {ex}\n\n"); } catch { }
    }
}
