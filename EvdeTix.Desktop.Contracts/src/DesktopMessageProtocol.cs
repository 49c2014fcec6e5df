/*
 * Defines the wire format for a desktop control channel: message type strings, a JSON envelope
 * holding a type string and a payload, and helpers that write and read that envelope. A sender
 * calls Serialize with one of the type constants and a payload object. A receiver calls
 * TryDeserializeEnvelope first, then DeserializePayload to read the payload as the type it
 * expects. All three helpers share one static options instance, so property naming and null
 * handling match in both directions. A separate keyboard policy classifies sets of key codes as
 * system chords, or as a shell-dismiss press depending on the foreground process name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>Shared desktop message type strings.</summary>
public static class DesktopMessageTypes
{
    /// <summary>
    /// Two naming styles coexist: snake_case names and dot-separated names; receivers compare these
    /// strings exactly.
    /// </summary>
    public const string HelperRegister = "helper_register";
    public const string HelperRegistered = "helper_registered";
    public const string WebAppConnect = "webapp_connect";
    public const string WebAppConnected = "webapp_connected";
    public const string WebAppPair = "webapp_pair";
    public const string Paired = "paired";
    public const string PairedWithWebApp = "paired_with_webapp";

    public const string StartRecording = "start_recording";
    public const string SubmitRecordingText = "submit_recording_text";
    public const string StopRecording = "stop_recording";
    public const string SetRecordingPaused = "set_recording_paused";
    public const string ComposeRecordingText = "compose_recording_text";
    public const string GetScreenshot = "get_screenshot";
    public const string WebAppStopExecution = "webapp_stop_execution";
    public const string HelperRecordingEvent = "helper_recording_event";

    public const string WebAppExecuteWorkflow = "webapp_execute_workflow";
    public const string ExecuteWorkflow = "execute_workflow";
    public const string HelperExecutionStatus = "helper_execution_status";
    public const string ExecutionStatus = "execution_status";
    public const string HelperExecutionComplete = "helper_execution_complete";
    public const string ExecutionComplete = "execution_complete";

    public const string WebAppIndicateElement = "webapp_indicate_element";
    public const string IndicateResult = "indicate_result";
    public const string WebAppHighlightElement = "webapp_highlight_element";
    public const string HighlightResult = "highlight_result";

    public const string HelperDisconnected = "helper_disconnected";
    public const string HelperHotkey = "helper_hotkey";
    public const string HelperScreenshot = "helper_screenshot";

    public const string SchedulerSchedulesUpdated = "scheduler.schedules.updated";
    public const string SchedulerQueueUpdated = "scheduler.queue.updated";
    public const string SchedulerCreate = "scheduler.create";
    public const string SchedulerUpdate = "scheduler.update";
    public const string SchedulerDelete = "scheduler.delete";
    public const string QueueCancel = "queue.cancel";
    public const string QueueClear = "queue.clear";
    public const string RunState = "run.state";
    public const string RunWaiting = "run.waiting";
    public const string RunWaitingSubmit = "run.waiting.submit";
    public const string RunWaitingResolved = "run.waiting.resolved";
    public const string RunControlPause = "run.control.pause";
    public const string RunControlStop = "run.control.stop";
    public const string RunControlRestart = "run.control.restart";
    public const string RunControlContinue = "run.control.continue";

    public const string Error = "error";
}

/// <summary>JSON serialization conventions shared by both sides of the control channel.</summary>
public static class DesktopJsonProtocol
{
    /// <summary>
    /// One shared, static instance is used on both sides so property names come out camelCase, null
    /// properties are omitted and output is single-line.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public static string Serialize<TPayload>(string type, TPayload payload)
    {
        // A dictionary is used so the envelope keys are written exactly as "type" and "payload";
        // the payload, typed as object here, is serialized by its runtime type.
        return JsonSerializer.Serialize(
            new Dictionary<string, object?>
            {
                ["type"] = type,
                ["payload"] = payload,
            },
            Options);
    }

    public static bool TryDeserializeEnvelope(string json, out DesktopMessageEnvelope? envelope)
    {
        // Any exception, whether from malformed JSON or a null input string, is caught and
        // reported as false rather than thrown.
        try
        {
            envelope = JsonSerializer.Deserialize<DesktopMessageEnvelope>(json, Options);
            // The JSON literal null deserializes without error but yields no envelope, so it also
            // returns false.
            return envelope is not null;
        }
        catch
        {
            envelope = null;
            return false;
        }
    }

    public static TPayload? DeserializePayload<TPayload>(DesktopMessageEnvelope envelope)
    {
        // A missing or JSON-null payload returns default (null for reference types) instead of
        // throwing; a payload whose shape does not fit TPayload still throws here.
        if (envelope.Payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return default;
        }

        return JsonSerializer.Deserialize<TPayload>(envelope.Payload, Options);
    }
}

public sealed record ErrorPayload([property: JsonPropertyName("message")] string Message);

/// <summary>
/// Decides whether a hotkey/chord lands in a system shell surface (Start menu, search,
/// taskbar, alt-tab switcher) rather than the user's target app.
/// </summary>
public static class KeyboardTargetPolicy
{
    public static bool IsSystemChord(IEnumerable<ushort> keys)
    {
        // Copying into a set makes the checks ignore key order and duplicates.
        var keySet = new HashSet<ushort>(keys);

        // Either 0x5B or 0x5C alone makes any chord count, even with other keys; the remaining
        // sets must match exactly, so {0x12, 0x09, 0x10} fails the {0x12, 0x09} test.
        return keySet.Contains(0x5B)
               || keySet.Contains(0x5C)
               || keySet.SetEquals([0x11, 0x1B])
               || keySet.SetEquals([0x12, 0x09])
               || keySet.SetEquals([0x12, 0x1B])
               || keySet.SetEquals([0x11, 0x10, 0x1B]);
    }

    public static bool IsShellDismiss(IEnumerable<ushort> keys, string? processName)
    {
        // Only a single 0x1B key in the sequence qualifies; a repeated 0x1B or an extra key fails.
        // Process names are compared case-insensitively, and a null name never matches.
        return keys.SequenceEqual<ushort>([0x1B])
               && (string.Equals(processName, "SearchHost", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(processName, "StartMenuExperienceHost", StringComparison.OrdinalIgnoreCase));
    }
}
