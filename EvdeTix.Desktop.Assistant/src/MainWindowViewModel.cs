/*
 * Bridges a local helper session to desktop automation for a WPF window. The constructor picks a
 * pipe or socket transport from environment variables, builds the session client, workflow
 * runtime, recording, indication and highlight services, and subscribes to logger and session
 * events. Private handlers serve recording, element indication, highlight, screenshot and
 * workflow-execution requests, and each replies through the session client. Bound properties raise
 * PropertyChanged through SetField, and work from background threads is marshalled onto the WPF
 * dispatcher. InitializeAsync loads settings before any connect, and DisposeAsync unsubscribes,
 * cancels a running workflow, then disposes services, ending with the session client.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Ocr;
using EvdeTix.Desktop.Recorder;
using EvdeTix.Desktop.Runtime;
using EvdeTix.Desktop.Selectors;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Desktop.Assistant;

public sealed partial class MainWindowViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    private readonly ISettingsStore _settingsStore;
    private readonly IDesktopMessageClient _messageClient;
    private readonly HelperSessionClient _sessionClient;
    private readonly WorkflowRuntimeHost _runtimeHost;
    private readonly DesktopIndicationService _indicationService;
    private readonly SelectorHighlightCoordinator _highlightCoordinator;
    private readonly DesktopRecordingService _recordingService;
    /// <summary>
    /// Created and disposed only by StartWorkflowExecutionAsync, so it is non-null only while a run
    /// is in flight; CancelExecutionAsync and an unpaired state change cancel it but never dispose
    /// it.
    /// </summary>
    private CancellationTokenSource? _executionCts;
    private Task? _executionTask;
    /// <summary>
    /// Remembers the previous pairing state so the initial snapshot is published once per
    /// transition into paired, not on every paired state event.
    /// </summary>
    private bool _wasPaired;
    private bool _disposed;
    /// <summary>
    /// Re-entry guard for SubmitRecordingTextAsync, so a second submit while one compose run is
    /// executing is ignored.
    /// </summary>
    private bool _submittingRecordingText;
    /// <summary>
    /// Lives only for the duration of one text-compose execution; the stop methods cancel it so the
    /// typing run is abandoned when recording ends.
    /// </summary>
    private CancellationTokenSource? _composeCts;
    private readonly FileAppLogger _logger = new();
    /// <summary>
    /// Completes the first time the session reaches Registered or Paired; later TrySetResult calls
    /// are no-ops, and RunContinuationsAsynchronously keeps awaiters from running inline on the
    /// session event thread.
    /// </summary>
    private readonly TaskCompletionSource _registered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string _serverUrl = string.Empty;
    private string _licenseKey = string.Empty;
    private string _preferredConnectionCode = string.Empty;
    /// <summary>
    /// Six dashes are the placeholder shown whenever the session reports no connection code.
    /// </summary>
    private string _connectionCode = "------";
    private string _connectionStateText = "Disconnected";
    private string _pairingStateText = "Waiting to connect";
    private string _lastError = string.Empty;
    private string _executionStatusText = "Idle";
    private string _currentActivityText = "No workflow running";
    private string _lastVariableWriteText = "No runtime writes yet";
    private string _lastResultText = string.Empty;
    private string _selectorTraceText = "Selector diagnostics will appear here when a resolution path is used.";

    /// <summary>
    /// Newest entry first, capped at 250 by AddLog.
    /// </summary>
    public ObservableCollection<string> LogEntries { get; } = [];

    public MainWindowViewModel(ISettingsStore? settingsStore = null)
    {
        // The pipe client is used only when ZENBELIA_PIPE is non-blank and ZENBELIA_PIPE_OWNER
        // parses as an integer; a set pipe name with an owner of "abc" still falls back to the
        // socket client.
        var pipeName = Environment.GetEnvironmentVariable("ZENBELIA_PIPE");
        _messageClient = string.IsNullOrWhiteSpace(pipeName) ||
                         !int.TryParse(Environment.GetEnvironmentVariable("ZENBELIA_PIPE_OWNER"), out var ownerPid)
            ? new DesktopSocketClient(_logger) : new DesktopPipeClient(pipeName, ownerPid, _logger);
        _settingsStore = settingsStore ?? new JsonSettingsStore();
        _sessionClient = new HelperSessionClient(_messageClient, _settingsStore, _logger);
        // One resolver instance is shared by selector targeting in the runtime and by the
        // highlight coordinator.
        var selectorResolver = new UiAutomationSelectorResolver();
        var selectorTargeting = new SelectorTargetingService(selectorResolver);
        var ocrInstallation = OcrInstallation.ResolveDirectory(AppContext.BaseDirectory);
        var ocrModule = new TesseractOcrModule(ocrInstallation, new DemoOcrEntitlements());
        _runtimeHost = new WorkflowRuntimeHost(selectorTargeting, new Win32InputDispatcher(_logger), new Win32WindowManager(), _logger, null, ocrModule);
        var highlightOverlay = new OverlayHighlightService();
        // The inspector is shared by recording and indication, and the overlay below by indication
        // and highlighting.
        var inspector = new DesktopElementInspector();
        _recordingService = new DesktopRecordingService(inspector);
        _indicationService = new DesktopIndicationService(inspector, highlightOverlay);
        _highlightCoordinator = new SelectorHighlightCoordinator(selectorResolver, highlightOverlay);
        // These three subscriptions are detached in DisposeAsync before any service is torn down.
        _logger.EntryWritten += OnEntryWritten;
        _sessionClient.StateChanged += OnStateChanged;
        _sessionClient.MessageReceived += HandleSessionMessageReceived;

        SaveCommand = new RelayCommand(async () => await SaveAsync());
        ConnectCommand = new RelayCommand(async () => await ConnectAsync());
        DisconnectCommand = new RelayCommand(async () => await DisconnectAsync());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand SaveCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }

    public string ServerUrl
    {
        get => _serverUrl;
        set => SetField(ref _serverUrl, value);
    }

    public string LicenseKey
    {
        get => _licenseKey;
        set => SetField(ref _licenseKey, value);
    }

    public string PreferredConnectionCode
    {
        get => _preferredConnectionCode;
        set => SetField(ref _preferredConnectionCode, value);
    }

    public string ConnectionCode
    {
        get => _connectionCode;
        private set => SetField(ref _connectionCode, value);
    }

    public string ConnectionStateText
    {
        get => _connectionStateText;
        private set => SetField(ref _connectionStateText, value);
    }

    public string PairingStateText
    {
        get => _pairingStateText;
        private set => SetField(ref _pairingStateText, value);
    }

    public string LastError
    {
        get => _lastError;
        private set => SetField(ref _lastError, value);
    }

    public string ExecutionStatusText
    {
        get => _executionStatusText;
        private set => SetField(ref _executionStatusText, value);
    }

    public string CurrentActivityText
    {
        get => _currentActivityText;
        private set => SetField(ref _currentActivityText, value);
    }

    public string LastVariableWriteText
    {
        get => _lastVariableWriteText;
        private set => SetField(ref _lastVariableWriteText, value);
    }

    public string LastResultText
    {
        get => _lastResultText;
        private set => SetField(ref _lastResultText, value);
    }

    public string SelectorTraceText
    {
        get => _selectorTraceText;
        private set => SetField(ref _selectorTraceText, value);
    }

    /// <summary>
    /// Must be awaited before connecting, because it loads the stored settings into the bound
    /// fields; since SaveAsync always stores AutoConnect as true, any session that has saved once
    /// will auto-connect here on the next start.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _sessionClient.InitializeAsync();
        ServerUrl = _sessionClient.Settings.ServerUrl;
        LicenseKey = _sessionClient.Settings.LicenseKey;
        PreferredConnectionCode = _sessionClient.Settings.PreferredConnectionCode;
        AddLog("Desktop assistant initialized.");

        if (_sessionClient.Settings.AutoConnect)
        {
            await ConnectAsync();
        }
    }

    /// <summary>
    /// Uses a linked source so caller cancellation still surfaces as OperationCanceledException,
    /// while expiry of the timeout alone is converted to TimeoutException; with a 5 second timeout
    /// and no registration, the call throws TimeoutException after about 5 seconds.
    /// </summary>
    public async Task WaitForRegistrationAsync(TimeSpan timeout, CancellationToken cancellationToken = default) {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeoutCts.CancelAfter(timeout);
        try { await _registered.Task.WaitAsync(timeoutCts.Token); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new TimeoutException("The automation worker could not register with the local service in time."); }
    }

    /// <summary>
    /// Idempotent through _disposed; handlers are removed first so no late event touches state
    /// mid-teardown, and the session client is disposed last because cancelling a run still sends
    /// stop messages through it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _logger.EntryWritten -= OnEntryWritten;
        _sessionClient.StateChanged -= OnStateChanged;
        _sessionClient.MessageReceived -= HandleSessionMessageReceived;
        await CancelExecutionAsync();
        _recordingService.Dispose();
        _indicationService.Dispose();

        await _sessionClient.DisposeAsync();
    }

    /// <summary>
    /// Persists the current bound values and always forces AutoConnect on.
    /// </summary>
    private async Task SaveAsync()
    {
        await _sessionClient.SaveSettingsAsync(new AssistantSettings
        {
            ServerUrl = ServerUrl,
            LicenseKey = LicenseKey,
            PreferredConnectionCode = PreferredConnectionCode,
            AutoConnect = true
        });

        AddLog("Settings saved.");
    }

    /// <summary>
    /// Saves first so the session starts with whatever the user has typed into the bound fields.
    /// </summary>
    private async Task ConnectAsync()
    {
        await SaveAsync();
        await _sessionClient.StartAsync();
        AddLog($"Connecting to {ServerUrl}.");
    }

    /// <summary>
    /// The run is cancelled and awaited before the session stops, so its cancellation status and
    /// completion messages can still be sent.
    /// </summary>
    private async Task DisconnectAsync()
    {
        await CancelExecutionAsync();
        _recordingService.Stop();
        await _sessionClient.StopAsync();
        AddLog("Disconnected from websocket.");
        ExecutionStatusText = "Idle";
        CurrentActivityText = "No workflow running";
    }

    /// <summary>
    /// Yields 0 when the variable is unset or not an integer; a positive value enables the toolbar
    /// handle and the recording state events below.
    /// </summary>
    private static int NativeRecordingOwner =>
        int.TryParse(Environment.GetEnvironmentVariable("ZENBELIA_PIPE_OWNER"), out var owner) ? owner : 0;

    /// <summary>
    /// Does nothing if already recording; the toolbar handle is taken only when an owner exists and
    /// the request is an object with an integer toolbarHandle, otherwise it stays 0.
    /// </summary>
    private async Task StartRecordingAsync(JsonElement request)
    {
        if (_recordingService.IsRecording) return;
        var owner = NativeRecordingOwner;
        nint toolbarHandle = 0;
        if (owner > 0 && request.ValueKind == JsonValueKind.Object &&
            request.TryGetProperty("toolbarHandle", out var value) && value.TryGetInt64(out var raw)) toolbarHandle = (nint)raw;
        try
        {
            // Each captured action is forwarded to the session as a recording event through this
            // callback.
            _recordingService.Start(payload =>
                _sessionClient.SendRecordingEventAsync(payload), owner, toolbarHandle);
        }
        catch (Exception ex)
        {
            // A start failure is logged, reported as recording_error only when an owner exists,
            // and leaves the recording state unchanged.
            AddLog($"Recording could not start: {ex.Message}");
            if (owner > 0) await SendRecordingStateAsync("recording_error", ex.Message);
            return;
        }
        if (owner > 0) await SendRecordingStateAsync("recording_started");
        AddLog("Desktop recording started.");
        LastResultText = "Recording desktop actions";
    }

    /// <summary>
    /// Sends a state-only event with sequence 0; without an error the first element serializes as
    /// {"error":null} and the second is always an empty object.
    /// </summary>
    private Task SendRecordingStateAsync(string kind, string? error = null) => _sessionClient.SendRecordingEventAsync(
        new RecordingEventPayload(kind, 0, JsonSerializer.SerializeToElement(new { error }), JsonSerializer.SerializeToElement(new { })));

    /// <summary>
    /// Any text-compose run is cancelled first; a drain timeout is downgraded to a warning, and
    /// recording_stopped is sent in either case.
    /// </summary>
    private async Task StopNativeRecordingAsync()
    {
        _composeCts?.Cancel();
        string? warning = null;
        try { await _recordingService.DrainAndStopAsync(); }
        catch (TimeoutException) { warning = "Some pending actions could not be captured before stopping."; }
        await SendRecordingStateAsync("recording_stopped", warning);
        LastResultText = "Recording stopped";
    }

    /// <summary>
    /// Runs only while compose is paused and no other submit is active; the compose generation is
    /// read before any await so FinishTextCompose reports against the compose session that was
    /// current when the submit began.
    /// </summary>
    private async Task SubmitRecordingTextAsync(JsonElement payload)
    {
        if (_submittingRecordingText || !_recordingService.IsComposePaused) return;
        _submittingRecordingText = true;
        _composeCts = new CancellationTokenSource();
        var generation = _recordingService.ComposeGeneration;
        try
        {
            // A missing or JSON-null text means the user cancelled, so compose finishes with
            // neither text nor error.
            if (!payload.TryGetProperty("text", out var textElement) || textElement.ValueKind == JsonValueKind.Null)
            {
                _recordingService.FinishTextCompose(null, null, generation);
                return;
            }
            var text = textElement.GetString() ?? "";
            // An empty string, or one of 100001 characters, throws here and reaches the catch,
            // which reports "Text was not added. Enter between 1 and 100000 characters.".
            if (text.Length == 0 || text.Length > 100000) throw new ArgumentException("Enter between 1 and 100000 characters.");
            var target = _recordingService.ComposeTarget ?? throw new InvalidOperationException("Text target expired.");
            // Builds a one-activity workflow that types the text into the recorded target's
            // selector and coordinates without clicking first, with a key delay of 20 and a
            // timeout of 10000, and no variables.
            var compose = JsonSerializer.SerializeToElement(new { activities = new[] { new { type = "type", properties = new { text, typingMode = "type", keyDelay = 20, selector = target.Selector,
                selectorParts = target.SelectorParts.Select(p => new { key = p.Key, value = p.Value, enabled = p.Enabled }).ToArray(), windowTitle = target.WindowTitle, x = target.X, y = target.Y,
                clickBeforeTyping = false, allowErrors = false, timeout = 10000 } } }, variables = Array.Empty<object>() });
            await _runtimeHost.ExecuteAsync(compose, null, _composeCts.Token);
            // Only reached when the typing run finished, so the text is recorded as added.
            _recordingService.FinishTextCompose(text, null, generation);
        }
        catch (Exception ex) { _recordingService.FinishTextCompose(null, "Text was not added. " + ex.Message, generation); }
        finally { _composeCts?.Dispose(); _composeCts = null; _submittingRecordingText = false; }
    }

    /// <summary>
    /// The compose token is cancelled even when recording has already stopped.
    /// </summary>
    private void StopRecording()
    {
        _composeCts?.Cancel();
        if (!_recordingService.IsRecording)
        {
            return;
        }

        _recordingService.Stop();
        AddLog("Desktop recording stopped.");
        LastResultText = "Recording stopped";
    }

    /// <summary>
    /// A payload that fails to deserialize is dropped without a reply; otherwise a reply is sent on
    /// both success and failure.
    /// </summary>
    private async Task HandleIndicateRequestAsync(DesktopMessageEnvelope envelope)
    {
        var payload = DesktopJsonProtocol.DeserializePayload<IndicateElementPayload>(envelope);
        if (payload is null)
        {
            return;
        }

        try
        {
            // Capture runs on the UI thread because it drives the overlay and the element
            // inspector.
            var result = await RunOnUiThreadAsync(() => _indicationService.CaptureAsync(new IndicateRequest(
                payload.ActivityId,
                payload.IndicateWithSpace,
                payload.HideRpaStationOnIndicate,
                payload.CaptureField)));
            LastResultText = $"Indicated {result.SelectorEngine} target at {result.X}, {result.Y}";
            SelectorTraceText = JsonSerializer.Serialize(result.Metadata, new JsonSerializerOptions { WriteIndented = true });
            // The preview is labelled "reselection", and its path and evidence go back with the
            // selector.
            var preview = _recordingService.CapturePreview(result, "reselection");
            await _sessionClient.SendIndicateResultAsync(new IndicateResultPayload(
                payload.ActivityId,
                result.X,
                result.Y,
                result.Selector,
                result.SelectorEngine,
                result.WindowTitle,
                JsonSerializer.SerializeToElement(result.Metadata),
                result.CaptureField,
                preview.Path,
                preview.Evidence));
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            AddLog($"Indicate failed: {ex.Message}");
            // The failure reply keeps the activity id and capture field but zeroes the
            // coordinates, so the requester still gets an answer carrying the error.
            await _sessionClient.SendIndicateResultAsync(new IndicateResultPayload(
                payload.ActivityId,
                0,
                0,
                null,
                null,
                null,
                null,
                payload.CaptureField,
                null,
                null,
                ex.Message));
        }
    }

    private async Task HandleHighlightRequestAsync(DesktopMessageEnvelope envelope)
    {
        var payload = DesktopJsonProtocol.DeserializePayload<HighlightElementPayload>(envelope);
        if (payload is null)
        {
            return;
        }

        try
        {
            // Window targets bypass selector resolution: the visible window with that title is
            // outlined, and the reply count is 1 if found or 0 if not.
            if (payload.SelectorEngine == "window")
            {
                var bounds = Win32WindowManager.GetVisibleWindowBounds(payload.WindowTitle ?? "");
                if (bounds is { } value)
                {
                    // A separate overlay instance draws this outline, using the given colour and
                    // the value 2000.
                    await new OverlayHighlightService().ShowAsync(new HighlightPresentation(new ElementBounds(value.Left,
                        value.Top, value.Left + value.Width, value.Top + value.Height), null, null, "#ef4444", 2000, false));
                }
                await _sessionClient.SendHighlightResultAsync(new HighlightResultPayload(
                    bounds is null ? 0 : 1, bounds?.Title, null, null, false, payload.RequestId, null));
                return;
            }
            // A null list of parts becomes an empty array, so the coordinator always receives a
            // non-null collection.
            var selectorParts = payload.SelectorParts?.Select(part => new SelectorPart(
                part.Key, part.Value, part.Enabled, part.Label)).ToArray() ?? Array.Empty<SelectorPart>();
            var x = payload.X ?? 0;
            var y = payload.Y ?? 0;
            // On screen requires both coordinates and a display containing the point; X=5000, Y=10
            // on a single 1920x1080 display gives false, so the coordinates are passed as null.
            var onScreen = payload.X is not null && payload.Y is not null &&
                           Forms.Screen.AllScreens.Any(screen => screen.Bounds.Contains(x, y));
            // The coordinates engine has nothing else to fall back on, so an off-screen point is
            // rejected outright.
            if (payload.SelectorEngine == "coordinates" && !onScreen)
            {
                throw new ArgumentException("The target coordinates are outside the current displays.");
            }

            // Runs on the UI thread; the policy string is lower-cased so "STRICT" maps to Strict,
            // and null or unknown values become Balanced.
            var result = await RunOnUiThreadAsync(() => _highlightCoordinator.HighlightAsync(new HighlightRequest(
                payload.Selector ?? string.Empty,
                selectorParts,
                payload.WindowTitle ?? string.Empty,
                onScreen ? x : null,
                onScreen ? y : null,
                payload.HideRpaStationOnHighlight,
                payload.SelectorHealing,
                (payload.SelectorPolicy?.ToLowerInvariant()) switch
                {
                    "strict" => SelectorPolicyMode.Strict,
                    "resilient" => SelectorPolicyMode.Resilient,
                    _ => SelectorPolicyMode.Balanced
                })));
            LastResultText = result.Name ?? "Highlight completed";
            await _sessionClient.SendHighlightResultAsync(new HighlightResultPayload(
                result.Count,
                result.Name,
                result.SelectorQuality,
                result.SelectorConfidence,
                result.UsedCoordinatesFallback,
                payload.RequestId,
                null));
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            AddLog($"Highlight failed: {exception.Message}");
            // An error reply is sent only when the request carried an id to correlate it with.
            if (payload.RequestId is not null)
            {
                await _sessionClient.SendHighlightResultAsync(new HighlightResultPayload(
                    0,
                    null,
                    null,
                    null,
                    false,
                    payload.RequestId,
                    exception.Message));
            }
        }
    }

    /// <summary>
    /// A null request or blank path is ignored; a missing or empty preview becomes
    /// FileNotFoundException, and the error reply uses "unknown" as the path when the request could
    /// not be read.
    /// </summary>
    private async Task HandleScreenshotRequestAsync(DesktopMessageEnvelope envelope) {
        ScreenshotRequestPayload? request = null;
        string? dataUrl = null;
        try {
            request = DesktopJsonProtocol.DeserializePayload<ScreenshotRequestPayload>(envelope);
            if (request is null || string.IsNullOrWhiteSpace(request.Path)) return;
            if (!_recordingService.TryReadPreviewDataUrl(request.Path, ref dataUrl) || string.IsNullOrWhiteSpace(dataUrl))
                throw new FileNotFoundException("The temporary preview is no longer available.");
            await _sessionClient.SendHelperScreenshotAsync(new HelperScreenshotPayload(request.Path, dataUrl));
        }
        catch (Exception exception) {
            await _sessionClient.SendHelperScreenshotAsync(new HelperScreenshotPayload(request?.Path ?? "unknown", null, exception.Message));
            AddLog($"Screenshot request failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Any current run is cancelled and awaited before a new token is created, and the finally
    /// clears the task and token once this run ends.
    /// </summary>
    private async Task StartWorkflowExecutionAsync(JsonElement payload)
    {
        await CancelExecutionAsync();
        _executionCts = new CancellationTokenSource();
        _executionTask = ExecuteWorkflowInternalAsync(payload, _executionCts.Token);
        try
        {
            await _executionTask;
        }
        finally
        {
            _executionTask = null;
            _executionCts?.Dispose();
            _executionCts = null;
        }
    }

    /// <summary>
    /// Ends in exactly one of three outcomes: completed, cancelled or failed, each updating the
    /// bound status text, the run state and the session.
    /// </summary>
    private async Task ExecuteWorkflowInternalAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        AddLog("Starting workflow execution in C# runtime.");
        ExecutionStatusText = "Running";
        CurrentActivityText = "Workflow starting";
        LastError = string.Empty;
        SelectorTraceText = "Waiting for selector diagnostics...";
        await PublishRunStateAsync("RUNNING", "manual", "Workflow starting", cancellationToken);
        await _sessionClient.SendExecutionStatusAsync(new ExecutionStatusPayload(
            "running",
            0,
            null,
            "Workflow starting",
            null,
            null,
            null,
            null,
            DateTimeOffset.UtcNow.ToString("O"),
            null,
            null,
            null,
            null,
            null,
            null), cancellationToken);

        try
        {
            // Each runtime notification is forwarded to the UI and the session as it arrives,
            // while the final result is a name-to-value map.
            var result = await _runtimeHost.ExecuteWithResultAsync(payload, notification => ForwardRuntimeNotificationAsync(notification, cancellationToken), cancellationToken);
            Dictionary<string, string?>? outputs = null;
            if (payload.TryGetProperty("bridgeOutputVariables", out var outputNames))
            {
                // The output list must be a JSON array of at most 100 entries; 101 names throws,
                // which lands in the failure branch.
                if (outputNames.ValueKind != JsonValueKind.Array || outputNames.GetArrayLength() > 100) throw new ArgumentException("Invalid Bridge output contract.");
                outputs = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in outputNames.EnumerateArray())
                {
                    // A JSON-null entry becomes an empty name; names absent from the result are
                    // left out instead of being sent as null.
                    var name = item.GetString() ?? "";
                    if (result.TryGetValue(name, out var value)) outputs[name] = value;
                }
                // Checked after filtering: the serialized outputs must not exceed 1,048,576 bytes.
                if (JsonSerializer.SerializeToUtf8Bytes(outputs).Length > 1_048_576) throw new InvalidOperationException("Bridge outputs exceed 1 MiB.");
            }
            ExecutionStatusText = "Completed";
            CurrentActivityText = "Workflow completed successfully";
            await PublishRunStateAsync("IDLE", "manual", "Workflow completed", cancellationToken);
            await _sessionClient.SendExecutionCompleteAsync(new ExecutionCompletePayload(true, null, outputs), cancellationToken);
            AddLog("Workflow execution completed successfully.");
        }
        catch (OperationCanceledException)
        {
            // The cancel branch sends with CancellationToken.None because the run token has
            // already fired and would otherwise abort these final messages.
            ExecutionStatusText = "Stopped";
            CurrentActivityText = "Execution cancelled";
            await PublishRunStateAsync("STOPPED", "manual", "Execution cancelled", CancellationToken.None);
            await _sessionClient.SendExecutionStatusAsync(new ExecutionStatusPayload(
                "stopped",
                null,
                null,
                "Execution cancelled",
                null,
                null,
                null,
                null,
                null,
                DateTimeOffset.UtcNow.ToString("O"),
                null,
                null,
                null,
                null,
                null), CancellationToken.None);
            await _sessionClient.SendExecutionCompleteAsync(
                new ExecutionCompletePayload(false, "Execution cancelled.", null),
                CancellationToken.None);
            AddLog("Workflow execution cancelled.");
        }
        catch (Exception ex)
        {
            // Unlike the cancel branch, these sends still use the run token.
            ExecutionStatusText = "Failed";
            CurrentActivityText = ex.Message;
            LastError = ex.Message;
            await PublishRunStateAsync("FAILED", "manual", ex.Message, cancellationToken);
            await _sessionClient.SendExecutionCompleteAsync(
                new ExecutionCompletePayload(false, ex.Message, null),
                cancellationToken);
            AddLog($"Workflow execution failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Updates the bound properties synchronously on the UI thread, records any debug pause, then
    /// maps the notification to a status payload for the session.
    /// </summary>
    private Task ForwardRuntimeNotificationAsync(RuntimeExecutionNotification notification, CancellationToken cancellationToken)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ExecutionStatusText = notification.Status;
            // Without an activity, the error text is shown, or a waiting placeholder when there is
            // none.
            CurrentActivityText = notification.Activity is null
                ? notification.Error ?? "Waiting for next activity"
                : $"{notification.Activity.DisplayName} ({notification.Activity.Type})";

            if (notification.VariableWrite is not null)
            {
                LastVariableWriteText = $"{notification.VariableWrite.Name} = {notification.VariableWrite.Value}";
            }

            if (!string.IsNullOrWhiteSpace(notification.ResultText))
            {
                LastResultText = notification.ResultText;
            }

            // A structured selector trace takes precedence, and the plain selector text is shown
            // only when no trace came with the notification.
            if (notification.SelectorTrace is not null)
            {
                SelectorTraceText = JsonSerializer.Serialize(notification.SelectorTrace.Value, new JsonSerializerOptions { WriteIndented = true });
            }
            else if (notification.Activity?.Selector?.Length > 0)
            {
                SelectorTraceText = $"Selector used: {notification.Activity.Selector}";
            }
        });

        if (notification.Debug is not null) _activePause = notification.Debug;
        return _sessionClient.SendExecutionStatusAsync(RuntimeNotificationMapper.Map(notification), cancellationToken);
    }

    /// <summary>
    /// Cancels and waits for the run to unwind; cancellation is expected and swallowed, and other
    /// errors are only logged, so teardown never throws from here.
    /// </summary>
    private async Task CancelExecutionAsync()
    {
        if (_executionCts is null)
        {
            return;
        }

        _executionCts.Cancel();
        if (_executionTask is not null)
        {
            try
            {
                await _executionTask;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AddLog($"Execution teardown saw an error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Registration completion is signalled before any UI work; becoming paired publishes the
    /// snapshot once, while every unpaired state cancels the run and stops recording.
    /// </summary>
    private async void OnStateChanged(object? sender, HelperSessionState state)
    {
        if (state.ConnectionState is ConnectionLifecycleState.Registered or ConnectionLifecycleState.Paired) _registered.TrySetResult();
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ConnectionStateText = state.ConnectionState.ToString();
            PairingStateText = state.IsPaired ? "Paired with web app" : "Awaiting pair";
            ConnectionCode = string.IsNullOrWhiteSpace(state.ConnectionCode)
                ? "------"
                : state.ConnectionCode;
            LastError = state.LastError ?? string.Empty;
        });

        if (state.IsPaired && !_wasPaired)
        {
            _wasPaired = true;
            await PublishInitialStateSnapshotAsync();
        }
        else if (!state.IsPaired)
        {
            _executionCts?.Cancel();
            _wasPaired = false;
            _recordingService.Stop();
        }
    }

    /// <summary>
    /// Announces empty scheduler lists and an idle run state from the desktop source; failures are
    /// only logged so pairing continues.
    /// </summary>
    private async Task PublishInitialStateSnapshotAsync()
    {
        try
        {
            await _sessionClient.SendSchedulerSnapshotAsync(Array.Empty<object>(), Array.Empty<object>());
            await PublishRunStateAsync("IDLE", "desktop", "Helper ready", CancellationToken.None);
        }
        catch (Exception ex)
        {
            AddLog($"Failed to publish initial helper snapshot: {ex.Message}");
        }
    }

    private Task PublishRunStateAsync(string status, string source, string message, CancellationToken cancellationToken) =>
        _sessionClient.SendRunStateAsync(new HelperRunStatePayload(status, null, null, null, null, source, message), cancellationToken);

    private void OnEntryWritten(object? sender, AppLogEntry entry)
    {
        AddLog($"[{entry.Level}] {entry.Message}");
    }

    /// <summary>
    /// New lines go to the top; once there are more than 250 entries, the oldest are trimmed from
    /// the bottom, so 251 entries drop back to 250.
    /// </summary>
    private void AddLog(string message)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            LogEntries.Insert(0, $"{DateTime.Now:HH:mm:ss} {message}");

            while (LogEntries.Count > 250)
            {
                LogEntries.RemoveAt(LogEntries.Count - 1);
            }
        });
    }

    /// <summary>
    /// Runs the operation inline when already on the UI thread; otherwise it is queued with
    /// InvokeAsync, and Unwrap turns the nested task into the operation's own result.
    /// </summary>
    private static Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> operation)
        => Application.Current?.Dispatcher.CheckAccess() == true
            ? operation()
            : Application.Current!.Dispatcher.InvokeAsync(operation).Task.Unwrap();

    /// <summary>
    /// Raises PropertyChanged only when the value actually changes; the property name comes from
    /// the calling setter.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
