/*
 * Defines the JSON message records for registering a helper, pairing a web app with it by
 * connection code, and asking it to run a workflow. Each message is a DesktopMessageEnvelope whose
 * payload matches one of the payload records, and JsonPropertyName fixes every wire name in
 * camelCase whatever the C# name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Payload stays an undecoded JsonElement, so a reader can read Type first and then deserialize
/// into the matching payload record.
/// </summary>
public sealed record DesktopMessageEnvelope(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("payload")] JsonElement Payload);

/// <summary>
/// Every field defaults to null, so an empty JSON object still deserializes.
/// </summary>
public sealed record HelperRegisterPayload(
    [property: JsonPropertyName("preferredCode")] string? PreferredCode = null,
    [property: JsonPropertyName("licenseKey")] string? LicenseKey = null,
    [property: JsonPropertyName("machineName")] string? MachineName = null,
    [property: JsonPropertyName("machineId")] string? MachineId = null,
    [property: JsonPropertyName("assistantVersion")] string? AssistantVersion = null);

public sealed record HelperRegisteredPayload(
    [property: JsonPropertyName("connectionCode")] string ConnectionCode);

public sealed record WebAppConnectedPayload(
    [property: JsonPropertyName("clientId")] string ClientId);

public sealed record PairWithHelperPayload(
    [property: JsonPropertyName("connectionCode")] string ConnectionCode);

/// <summary>
/// Nothing here ties ConnectionCode or Error to the value of Success.
/// </summary>
public sealed record PairResultPayload(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("connectionCode")] string? ConnectionCode = null,
    [property: JsonPropertyName("error")] string? Error = null);

public sealed record PairingAcknowledgementPayload(
    [property: JsonPropertyName("success")] bool Success);

/// <summary>
/// Project and WorkflowData stay raw JSON, while a null StartIndex or VariablesOverride means the
/// sender supplied none.
/// </summary>
public sealed record ExecuteWorkflowPayload(
    [property: JsonPropertyName("project")] JsonElement Project,
    [property: JsonPropertyName("workflowData")] JsonElement WorkflowData,
    [property: JsonPropertyName("startIndex")] int? StartIndex = null,
    [property: JsonPropertyName("variablesOverride")] JsonElement? VariablesOverride = null);
