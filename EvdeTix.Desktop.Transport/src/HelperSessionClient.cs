using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Desktop.Transport;

public enum ConnectionLifecycleState
{
    Disconnected,
    Connecting,
    Connected,
    Registered,
    Paired
}

public sealed record HelperSessionState(ConnectionLifecycleState ConnectionState, bool IsPaired, string? ConnectionCode, string? LastError);

/// <summary>
/// The helper's session with its server: registers on start, follows registration and pairing,
/// and passes every other message on through MessageReceived.
/// </summary>
public sealed class HelperSessionClient : IAsyncDisposable
{
    private readonly IDesktopMessageClient _client;
    private readonly ISettingsStore _settingsStore;
    private readonly IAppLogger _logger;

    public HelperSessionClient(IDesktopMessageClient client, ISettingsStore settingsStore, IAppLogger logger)
    {
        _client = client;
        _settingsStore = settingsStore;
        _logger = logger;
        _client.MessageReceived += OnMessageReceived;
        _client.Disconnected += OnDisconnected;
    }

    public AssistantSettings Settings { get; private set; } = new();
    public HelperSessionState State { get; private set; } = new(ConnectionLifecycleState.Disconnected, false, null, null);
    public event EventHandler<HelperSessionState>? StateChanged;
    public event EventHandler<DesktopMessageEnvelope>? MessageReceived;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
        => Settings = await _settingsStore.LoadAsync(cancellationToken);

    public async Task SaveSettingsAsync(AssistantSettings settings, CancellationToken cancellationToken = default)
    {
        await _settingsStore.SaveAsync(settings, cancellationToken);
        // Settings is replaced only after the save succeeds, so a failed save leaves the previous
        // settings in memory.
        Settings = settings;
    }

    /// <summary>A failure to connect ends in the Disconnected state with its LastError.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Connecting is published before the URL check, so a missing URL still shows Connecting
        // and then Disconnected with its message.
        Publish(new(ConnectionLifecycleState.Connecting, false, null, null));
        try
        {
            // The exception is caught below and becomes the published LastError.
            if (string.IsNullOrWhiteSpace(Settings.ServerUrl)) throw new InvalidOperationException("Enter the server URL first.");
            await _client.ConnectAsync(Settings.ServerUrl, cancellationToken);
            // The with expression keeps IsPaired false and ConnectionCode null from the Connecting
            // state.
            Publish(State with { ConnectionState = ConnectionLifecycleState.Connected });
            // Registration goes out only after the connection is up. The server's HelperRegistered
            // reply is what moves the state to Registered.
            await _client.SendAsync(DesktopMessageTypes.HelperRegister, new HelperRegisterPayload(
                NullIfBlank(Settings.PreferredConnectionCode),
                NullIfBlank(Settings.LicenseKey),
                Environment.MachineName,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}\\{Environment.UserName}")))[..32],
                Assembly.GetEntryAssembly()?.GetName().Version?.ToString()), cancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception ends here, including a cancellation, so StartAsync itself never
            // throws.
            _logger.Log(AppLogLevel.Error, $"Connection failed: {ex.Message}");
            Publish(new(ConnectionLifecycleState.Disconnected, false, null, ex.Message));
        }
    }

    public async Task StopAsync()
    {
        await _client.DisconnectAsync();
        Publish(new(ConnectionLifecycleState.Disconnected, false, null, null));
    }

    public Task SendRecordingEventAsync(RecordingEventPayload payload, CancellationToken cancellationToken = default)
        => SendAsync(DesktopMessageTypes.HelperRecordingEvent, payload, cancellationToken);

    public Task SendIndicateResultAsync(IndicateResultPayload payload, CancellationToken cancellationToken = default)
        => SendAsync(DesktopMessageTypes.IndicateResult, payload, cancellationToken);

    public Task SendHighlightResultAsync(HighlightResultPayload payload, CancellationToken cancellationToken = default)
        => SendAsync(DesktopMessageTypes.HighlightResult, payload, cancellationToken);

    public Task SendHelperScreenshotAsync(HelperScreenshotPayload payload, CancellationToken cancellationToken = default)
        => SendAsync(DesktopMessageTypes.HelperScreenshot, payload, cancellationToken);

    public Task SendExecutionStatusAsync(ExecutionStatusPayload payload, CancellationToken cancellationToken = default)
        => SendAsync(DesktopMessageTypes.HelperExecutionStatus, payload, cancellationToken);

    public Task SendExecutionCompleteAsync(ExecutionCompletePayload payload, CancellationToken cancellationToken = default)
        => SendAsync(DesktopMessageTypes.HelperExecutionComplete, payload, cancellationToken);

    public Task SendSchedulerSnapshotAsync(IReadOnlyList<object> schedules, IReadOnlyList<object> queue, CancellationToken cancellationToken = default)
        => SendAsync(DesktopMessageTypes.SchedulerSchedulesUpdated, new SchedulerSnapshotPayload(schedules, queue), cancellationToken);

    public Task SendRunStateAsync(HelperRunStatePayload payload, CancellationToken cancellationToken = default)
        => SendAsync(DesktopMessageTypes.RunState, payload, cancellationToken);

    public Task SendErrorAsync(string message, CancellationToken cancellationToken = default)
        => SendAsync(DesktopMessageTypes.Error, new ErrorPayload(message), cancellationToken);

    /// <summary>A message for a closed connection is logged and dropped, so a run is not failed by it.</summary>
    private async Task SendAsync(string type, object payload, CancellationToken cancellationToken)
    {
        if (!_client.IsConnected)
        {
            _logger.Log(AppLogLevel.Warning, $"Not connected; {type} was not sent.");
            return;
        }

        await _client.SendAsync(type, payload, cancellationToken);
    }

    private void OnMessageReceived(object? sender, DesktopMessageEnvelope envelope)
    {
        try
        {
            switch (envelope.Type)
            {
                case DesktopMessageTypes.HelperRegistered:
                    // A null payload still counts as registered, only with a null connection code.
                    var registered = DesktopJsonProtocol.DeserializePayload<HelperRegisteredPayload>(envelope);
                    _logger.Log(AppLogLevel.Info, $"Registered with connection code {registered?.ConnectionCode}.");
                    Publish(State with { ConnectionState = ConnectionLifecycleState.Registered, ConnectionCode = registered?.ConnectionCode, LastError = null });
                    return;
                case DesktopMessageTypes.Paired:
                case DesktopMessageTypes.PairedWithWebApp:
                    // Only an explicit Success of false is ignored. A missing payload or a null
                    // Success is taken as paired.
                    if (DesktopJsonProtocol.DeserializePayload<PairingAcknowledgementPayload>(envelope)?.Success == false) return;
                    _logger.Log(AppLogLevel.Info, "Paired with a web app.");
                    Publish(State with { ConnectionState = ConnectionLifecycleState.Paired, IsPaired = true, LastError = null });
                    return;
                case DesktopMessageTypes.Error:
                    // The connection state is left as it is; only LastError changes.
                    var error = DesktopJsonProtocol.DeserializePayload<ErrorPayload>(envelope)?.Message ?? "The server reported an error.";
                    _logger.Log(AppLogLevel.Warning, $"Server error: {error}");
                    Publish(State with { LastError = error });
                    return;
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.Log(AppLogLevel.Warning, $"Ignored a malformed {envelope.Type} message: {ex.Message}");
            return;
        }

        // Only types not handled above reach subscribers; the handled cases return early.
        MessageReceived?.Invoke(this, envelope);
    }

    private void OnDisconnected(object? sender, string reason)
    {
        _logger.Log(AppLogLevel.Warning, $"Disconnected: {reason}");
        // A disconnect also clears the pairing and the connection code, so the next start
        // registers afresh.
        Publish(new(ConnectionLifecycleState.Disconnected, false, null, reason));
    }

    private void Publish(HelperSessionState state)
    {
        // State is set before the event, so a handler that reads State sees the new value.
        State = state;
        StateChanged?.Invoke(this, state);
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing before the client is disposed keeps anything it raises during disposal
        // from publishing a state here.
        _client.MessageReceived -= OnMessageReceived;
        _client.Disconnected -= OnDisconnected;
        await _client.DisposeAsync();
    }
}
