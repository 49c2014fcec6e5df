/*
 * Defines immutable records that System.Text.Json maps to fixed camelCase JSON names through
 * JsonPropertyName, so renaming a C# property does not change the wire format. Each record nests
 * in the next: ExecutionStatusPayload may carry a DebugPausePayload, which may carry an
 * ExecutionDialogPayload. ExecutionCompletePayload stands on its own.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Only Status is required. When any optional property is absent from the JSON, deserialization
/// through the constructor leaves it null. SelectorTrace is a JsonElement, so its JSON structure is
/// passed through without being bound to a type.
/// </summary>
public sealed record ExecutionStatusPayload(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("index")] int? Index = null,
    [property: JsonPropertyName("total")] int? Total = null,
    [property: JsonPropertyName("activity")] string? Activity = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("activityType")] string? ActivityType = null,
    [property: JsonPropertyName("activityDefaultName")] string? ActivityDefaultName = null,
    [property: JsonPropertyName("activityCustomName")] string? ActivityCustomName = null,
    [property: JsonPropertyName("startedAt")] string? StartedAt = null,
    [property: JsonPropertyName("endedAt")] string? EndedAt = null,
    [property: JsonPropertyName("durationMs")] int? DurationMs = null,
    [property: JsonPropertyName("selectorTrace")] JsonElement? SelectorTrace = null,
    [property: JsonPropertyName("logMessage")] string? LogMessage = null,
    [property: JsonPropertyName("debug")] DebugPausePayload? Debug = null,
    [property: JsonPropertyName("activityId")] string? ActivityId = null);

/// <summary>
/// OmittedVariables defaults to 0 when the field is missing, and Dialog is null unless the pause
/// also carries a dialog.
/// </summary>
public sealed record DebugPausePayload(
    [property: JsonPropertyName("pauseId")] string PauseId,
    [property: JsonPropertyName("variables")] IReadOnlyDictionary<string, string> Variables,
    [property: JsonPropertyName("omittedVariables")] int OmittedVariables = 0,
    [property: JsonPropertyName("dialog")] ExecutionDialogPayload? Dialog = null);

/// <summary>
/// Icon falls back to "info" when the JSON leaves it out.
/// </summary>
public sealed record ExecutionDialogPayload(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("inputType")] string InputType,
    [property: JsonPropertyName("options")] IReadOnlyList<string> Options,
    [property: JsonPropertyName("buttons")] IReadOnlyList<string> Buttons,
    [property: JsonPropertyName("outputVariable")] string OutputVariable,
    [property: JsonPropertyName("icon")] string Icon = "info");

/// <summary>
/// Error and Outputs default to null when they are absent.
/// </summary>
public sealed record ExecutionCompletePayload(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("outputs")] IReadOnlyDictionary<string, string>? Outputs = null);
