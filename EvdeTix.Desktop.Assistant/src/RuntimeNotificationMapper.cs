/*
 * Converts a runtime execution notification into an execution status payload, copying most fields
 * and deriving a few of them.
 */
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Runtime;

namespace EvdeTix.Desktop.Assistant;

public static class RuntimeNotificationMapper
{
    public static ExecutionStatusPayload Map(RuntimeExecutionNotification notification)
    {
        // Log text is kept only for completed activities of type "log"; every other notification
        // sends null.
        var logMessage = notification.Status == "completed" && notification.Activity?.Type == "log"
            ? notification.ResultText
            : null;
        // A 5000-character message becomes its first 4000 characters followed by the truncation
        // marker.
        if (logMessage?.Length > 4000)
        {
            logMessage =
                logMessage[..4000] + "… [truncated]";
        }

        // The zero-based index becomes one-based (0 reports as 1); the id comes only from a raw
        // activity object whose "id" property is a string.
        return new ExecutionStatusPayload(
            notification.Status,
            notification.Index is null ? null : notification.Index + 1,
            notification.Total,
            notification.Activity?.DisplayName,
            notification.Error,
            notification.Activity?.Type,
            notification.Activity?.DefaultName,
            notification.Activity?.CustomName,
            notification.StartedAt?.ToString("O"),
            notification.EndedAt?.ToString("O"),
            notification.DurationMs,
            notification.SelectorTrace,
            logMessage,
            notification.Debug is { } pause
                ? new DebugPausePayload(pause.PauseId, pause.Variables, pause.OmittedVariables, pause.Dialog)
                : null,
            notification.Activity?.Raw is { ValueKind: System.Text.Json.JsonValueKind.Object } raw &&
            raw.TryGetProperty("id", out var activityId) &&
            activityId.ValueKind == System.Text.Json.JsonValueKind.String
                ? activityId.GetString()
                : null
        );
    }
}
