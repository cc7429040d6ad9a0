/*
 * Entry point: Velopack handles its install and update hooks first, and then the WPF App is
 * created and run.
 */
using Velopack;

namespace ScanStation;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Before anything else, and before the UI: an install's first
        // launch and an update's first launch are decided here, on a
        // process with a finite budget and no window behind it.
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
