/*
 * Snapshot of schedules and queue entries, kept as untyped object lists for JSON serialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

public sealed record SchedulerSnapshotPayload(
    [property: JsonPropertyName("schedules")] IReadOnlyList<object> Schedules,
    [property: JsonPropertyName("queue")] IReadOnlyList<object> Queue);
