/*
 * Starts either as the normal window or, when given --internal-worker, as a hidden worker that
 * reports to its parent through stdout lines. In worker mode OnStartup reads the server URL and
 * owner PID and builds a view model over an in-memory settings store. It waits for registration,
 * starts the legacy automation services only when asked, then hands off to MonitorOwnerAsync. That
 * method waits for a stdin line, EOF or the owner's exit, then disposes everything on the
 * dispatcher and shuts down with code 0. Startup failures go to stderr and end the process with
 * code 2.
 */
using System.Windows;
using System.Diagnostics;
using EvdeTix.Desktop.Automation;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Desktop.Assistant;

public partial class App : System.Windows.Application
{
    private MainWindowViewModel? _worker;
    private StationAutomationServices? _automationServices;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!e.Args.Contains("--internal-worker", StringComparer.OrdinalIgnoreCase))
        {
            new MainWindow().Show();
            return;
        }

        // No window is shown, so the process stays alive until Shutdown is called here on failure
        // or from MonitorOwnerAsync.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            var serverUrl = GetRequiredOption(e.Args, "--server-url");
            // A non-numeric PID makes int.Parse throw, which ends in the failure branch with exit
            // code 2.
            var ownerPid = int.Parse(GetRequiredOption(e.Args, "--owner-pid"));
            // Unset, non-numeric, zero or negative values skip the delay.
            if (int.TryParse(Environment.GetEnvironmentVariable("EVDETIX_ASSISTANT_REGISTRATION_DELAY_MS"), out var startupDelayMilliseconds)
                && startupDelayMilliseconds > 0)
            {
                await Task.Delay(startupDelayMilliseconds);
            }

            var settings = new AssistantSettings { ServerUrl = serverUrl, AutoConnect = true };
            _worker = new MainWindowViewModel(new FixedSettingsStore(settings));
            await _worker.InitializeAsync();
            await _worker.WaitForRegistrationAsync(TimeSpan.FromSeconds(20));
            var legacyWorkbenchRoot = Environment.GetEnvironmentVariable("ZENBELIA_APPDATA")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Falls back to 5002 when the variable is unset or not an integer.
            var legacyBridgePort = int.TryParse(Environment.GetEnvironmentVariable("ZENBELIA_BRIDGE_PORT"), out var configuredBridgePort)
                ? configuredBridgePort
                : 5002;
            var seleniumProofBase = Uri.TryCreate(Environment.GetEnvironmentVariable("ZENBELIA_SELENIUM_PROOF_URL"), UriKind.Absolute, out var proofUri)
                ? proofUri
                : null;
            // Any of three signals enables the bridge: the flag set to exactly "1", a port
            // variable that is present even if unparseable, or a valid absolute proof URL.
            var enableLegacyBridge = Environment.GetEnvironmentVariable("ZENBELIA_ENABLE_LEGACY_BRIDGE") == "1"
                || Environment.GetEnvironmentVariable("ZENBELIA_BRIDGE_PORT") is not null
                || seleniumProofBase is not null;
            if (enableLegacyBridge)
            {
                // Legacy execution path: start it only for explicit legacy/proof runs.
                _automationServices = await StationAutomationServices.StartAsync(
                    legacyWorkbenchRoot,
                    legacyBridgePort,
                    seleniumProofBase);
                // Written before the registered line, so a reader of stdout sees bridge readiness
                // first.
                WriteWorkerMessage("ZENBELIA_BRIDGE_READY");
            }
            WriteWorkerMessage("EVDETIX_ASSISTANT_REGISTERED");
            // Not awaited: OnStartup returns while monitoring continues until shutdown.
            _ = MonitorOwnerAsync(ownerPid);
        }
        catch (Exception exception)
        {
            WriteWorkerMessage($"EVDETIX_ASSISTANT_FAILED: {exception.Message}", error: true);
            // A worker that was already created releases its connection, as on the normal path.
            if (_worker is not null)
            {
                await _worker.DisposeAsync();
                _worker = null;
            }
            Environment.ExitCode = 2;
            Shutdown(2);
        }
    }
    private async Task MonitorOwnerAsync(int ownerPid)
    {
        try
        {
            var inputTask = InternalWorkerInputMonitor.ReadCommandAsync(Console.In);
            var ownerTask = WaitForOwnerExitAsync(ownerPid);
            // Whichever finishes first ends the wait; if the owner is already gone, GetProcessById
            // throws, ownerTask faults and shutdown follows at once.
            await Task.WhenAny(inputTask, ownerTask);
        }
        finally
        {
            // The async lambda yields a nested task; Unwrap makes the wait cover both disposals,
            // so Shutdown runs only after they finish, on the UI thread.
            await Dispatcher.InvokeAsync(async () =>
            {
                if (_worker is not null)
                {
                    if (_automationServices is not null)
                    {
                        await _automationServices.DisposeAsync();
                        _automationServices = null;
                    }

                    await _worker.DisposeAsync();
                    _worker = null;
                }
                Shutdown(0);
            }).Task.Unwrap();
        }
    }

    private static async Task WaitForOwnerExitAsync(int ownerPid)
    {
        using var owner = Process.GetProcessById(ownerPid);
        await owner.WaitForExitAsync();
    }

    private static string GetRequiredOption(string[] args, string option)
    {
        var index = Array.FindIndex(args, value => value.Equals(option, StringComparison.OrdinalIgnoreCase));
        // For args ending in "--server-url" the index plus one equals the length, so it throws; a
        // blank value throws too.
        if (index < 0 || index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
        {
            throw new ArgumentException($"Missing required internal-worker option {option}.");
        }

        return args[index + 1];
    }

    private static void WriteWorkerMessage(string message, bool error = false)
    {
        // Flushing makes each line reach the parent immediately rather than sitting in a buffer.
        var writer = error ? Console.Error : Console.Out;
        writer.WriteLine(message);
        writer.Flush();
    }

    /// <summary>
    /// Keeps settings in memory only; SaveAsync replaces them for the life of this process.
    /// </summary>
    private sealed class FixedSettingsStore : ISettingsStore
    {
        private AssistantSettings _settings;
        public FixedSettingsStore(AssistantSettings settings) => _settings = settings;
        public Task<AssistantSettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(_settings);
        public Task SaveAsync(AssistantSettings updatedSettings, CancellationToken cancellationToken = default)
        {
            _settings = updatedSettings;
            return Task.CompletedTask;
        }
    }
}
