using System.Windows;
using ZenbeLia.Desktop;

namespace EvdeTix.Station.Native;

public static class Program
{
    [STAThread]
    public static int Main()
    {
        try
        {
            // NativeWindow applies the saved theme to the application's resources before it renders.
            var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            return application.Run(new NativeWindow());
        }
        catch (Exception error)
        {
            // Any failure before or during Run is logged, and the exit code is 1.
            var log = StartupDiagnostics.Record("Station-Native", "Application", error);
            MessageBox.Show("EvdeTix Station could not open. " + StartupDiagnostics.ReportLocation(log),
                "EvdeTix Station", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}
