/*
 * Reads the command line and picks one of two start paths: a scan test with no window, whose
 * result becomes the process exit code, or the main window pointed at the origin that the stage
 * argument selects. A smoke report path is handed to the window, which writes the report and shuts
 * the app down itself.
 */
using System.Windows;
using ScanStation.Bridge;
using ScanStation.Scanning;

namespace ScanStation;

/// <summary>
/// The host half of the shell: a window that loads a web page and a
/// bridge that lets the page scan.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        string? stage = null;
        string? smokeReport = null;
        string? scanTest = null;
        string? driver = null;
        // Default scan test limit. --limit replaces it only when its value parses as an integer,
        // so "--limit abc" keeps 120 and "abc" is read next as an unknown argument and skipped.
        int seconds = 120;

        for (int i = 0; i < e.Args.Length; i++)
        {
            if (e.Args[i] == "--stage" && i + 1 < e.Args.Length)
                stage = e.Args[++i];
            else if (e.Args[i] == "--smoke" && i + 1 < e.Args.Length)
                smokeReport = e.Args[++i];
            else if (e.Args[i] == "--scan-test" && i + 1 < e.Args.Length)
                scanTest = e.Args[++i];
            else if (e.Args[i] == "--driver" && i + 1 < e.Args.Length)
                driver = e.Args[++i];
            else if (e.Args[i] == "--limit" && i + 1 < e.Args.Length && int.TryParse(e.Args[i + 1], out int n))
            { seconds = n; i++; }
        }

        // A scan test runs the scanner without the window, within the
        // time limit given, and the exit code is its result.
        if (scanTest != null)
        {
            // Keeps the process alive with no window until RunScanTest calls Shutdown with the
            // test's exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // OnStartup returns while the test runs on the dispatcher. The result reaches the
            // process only through Shutdown.
            _ = RunScanTest(scanTest, seconds, driver);
            return;
        }

        var origin = StationOrigins.ForStage(stage);
        var window = new MainWindow(origin.Url, origin.AllowLocal, smokeReport);
        MainWindow = window;
        window.Show();
    }

    private async Task RunScanTest(string folder, int seconds, string? driver)
    {
        Shutdown(await ScanTest.RunAsync(folder, TimeSpan.FromSeconds(seconds), driver));
    }
}
