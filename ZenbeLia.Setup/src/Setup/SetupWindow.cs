using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using ZenbeLia.Desktop;

namespace ZenbeLia.Setup;

/// <summary>
/// Installs the package's prerequisite and, for the OCR package, the OCR module shipped in the
/// "ocr" folder beside the setup. Closing the window ends setup with 0 after success, else 1.
/// </summary>
public sealed class SetupWindow : Window
{
    private readonly TextBlock _status = new() { Text = "Checking prerequisites…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    private readonly ProgressBar _progress = new() { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 0, 0, 12) };
    private readonly Button _close = new() { Content = "Close", IsEnabled = false, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right };
    private int _exitCode = 1;

    public SetupWindow()
    {
        Title = "ZenbeLia Setup";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new StackPanel { Margin = new Thickness(20), Children = { _status, _progress, _close } };
        _close.Click += (_, _) => Close();
        // Before Closed: closing the last window already shuts the application down with 0.
        Closing += (_, _) => Application.Current.Shutdown(_exitCode);
        Loaded += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        var temporary = Directory.CreateTempSubdirectory("ZenbeLia.Setup-").FullName;
        try
        {
            await Prerequisites.InstallAsync(temporary, text => _status.Text = text);
            if (Prerequisites.IsOcr)
            {
                _status.Text = "Installing the OCR module…";
                // The package's version is the setup's own version, without build metadata.
                var version = typeof(SetupWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
                await OcrPackage.InstallAsync(Path.Combine(AppContext.BaseDirectory, "ocr"), version,
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            }
            _exitCode = 0;
            _status.Text = "Setup completed. Station is ready to start.";
        }
        catch (Exception error)
        {
            var log = StartupDiagnostics.Record("Station-Setup", "Install", error);
            _status.Text = "Setup failed: " + error.Message + " " + StartupDiagnostics.ReportLocation(log);
        }
        finally
        {
            try
            {
                Directory.Delete(temporary, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A left-over temporary copy does not change the outcome.
            }
            _progress.IsIndeterminate = false;
            _progress.Value = _progress.Maximum;
            _close.IsEnabled = true;
        }
    }
}
