using System.Text.Json;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Runtime;

namespace EvdeTix.Desktop.Assistant;

public sealed partial class MainWindowViewModel
{
    /// <summary>The pause the running workflow waits in, as last published.</summary>
    private DebugPause? _activePause;

    /// <summary>
    /// Dispatches each message the session passes on to its handler. This is an async void event
    /// handler: failures are logged here and never escape.
    /// </summary>
    private async void HandleSessionMessageReceived(object? sender, DesktopMessageEnvelope envelope)
    {
        try
        {
            switch (envelope.Type)
            {
                case DesktopMessageTypes.ExecuteWorkflow:
                case DesktopMessageTypes.WebAppExecuteWorkflow:
                    await StartWorkflowExecutionAsync(envelope.Payload);
                    break;
                case DesktopMessageTypes.RunControlStop:
                case DesktopMessageTypes.WebAppStopExecution:
                    await CancelExecutionAsync();
                    break;
                case DesktopMessageTypes.RunControlPause:
                    _runtimeHost.Debugger.RequestPause();
                    break;
                case DesktopMessageTypes.RunControlContinue:
                case DesktopMessageTypes.RunWaitingSubmit:
                    ResumeRun(envelope.Payload);
                    break;
                case DesktopMessageTypes.StartRecording:
                    await StartRecordingAsync(envelope.Payload);
                    break;
                case DesktopMessageTypes.StopRecording:
                    if (NativeRecordingOwner > 0) await StopNativeRecordingAsync();
                    else StopRecording();
                    break;
                case DesktopMessageTypes.SetRecordingPaused:
                    _recordingService.SetPaused(envelope.Payload.GetProperty("value").GetBoolean());
                    break;
                case DesktopMessageTypes.ComposeRecordingText:
                    _recordingService.BeginTextCompose();
                    break;
                case DesktopMessageTypes.SubmitRecordingText:
                    await SubmitRecordingTextAsync(envelope.Payload);
                    break;
                case DesktopMessageTypes.WebAppIndicateElement:
                    await HandleIndicateRequestAsync(envelope);
                    break;
                case DesktopMessageTypes.WebAppHighlightElement:
                    await HandleHighlightRequestAsync(envelope);
                    break;
                case DesktopMessageTypes.GetScreenshot:
                    await HandleScreenshotRequestAsync(envelope);
                    break;
                default:
                    AddLog($"Ignored unsupported message {envelope.Type}.");
                    await _sessionClient.SendErrorAsync($"Unsupported message type: {envelope.Type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            AddLog($"Handling {envelope.Type} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Continues the pause the payload names, with its variable changes, or with a dialog's value
    /// stored in the dialog's output variable.
    /// </summary>
    private void ResumeRun(JsonElement payload)
    {
        var pauseId = payload.GetProperty("pauseId").GetString() ?? "";
        var changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (payload.TryGetProperty("value", out var value) && _activePause is { PauseId: var id, Dialog: { } dialog } && id == pauseId)
            changes[dialog.OutputVariable] = value.GetString() ?? "";
        else if (payload.TryGetProperty("changes", out var edits))
            foreach (var change in edits.EnumerateObject()) changes[change.Name] = change.Value.GetString() ?? "";
        var step = payload.TryGetProperty("step", out var stepValue) && stepValue.GetBoolean();
        if (!_runtimeHost.Debugger.Resume(pauseId, changes, step))
            throw new InvalidOperationException("The run is not waiting in that pause, or a change is not allowed.");
    }
}
