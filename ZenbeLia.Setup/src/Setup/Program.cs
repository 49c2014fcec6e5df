using ZenbeLia.Desktop;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ZenbeLia.Setup;

public static class Program
{
    [STAThread]
    public static int Main()
    {
        try
        {
            // Local\ limits the check to the current session. The mutex is held until Main
            // returns.
            using var instance = new Mutex(true, @"Local\ZenbeLia.Setup", out var created);
            if (!created)
            {
                MessageBox.Show("Station setup is already open.", "ZenbeLia");
                return 0;
            }
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            return new Application().Run(new SetupWindow());
        }
        catch (Exception error)
        {
            // Any failure before or during Run is logged, and the exit code is 1.
            var log = StartupDiagnostics.Record("Station-Setup", "Application", error);
            MessageBox.Show(
                "Station Setup could not open. " + StartupDiagnostics.ReportLocation(log),
                "ZenbeLia Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}
