/*
 * Immutable record describing a helper run's state for JSON exchange, mapping each property to an
 * explicit camelCase field name.
 */
using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Only Status is required; every other field defaults to null when omitted.
/// </summary>
public sealed record HelperRunStatePayload(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("runId")] string? RunId = null,
    [property: JsonPropertyName("projectId")] string? ProjectId = null,
    [property: JsonPropertyName("scheduleId")] string? ScheduleId = null,
    [property: JsonPropertyName("queueItemId")] string? QueueItemId = null,
    [property: JsonPropertyName("source")] string? Source = null,
    [property: JsonPropertyName("message")] string? Message = null);
