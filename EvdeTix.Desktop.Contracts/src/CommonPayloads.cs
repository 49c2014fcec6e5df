using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Payload of a command that carries no data; it serializes as {}.
/// </summary>
public sealed record EmptyPayload;

/// <summary>
/// Payload of a command that carries one value, such as set_recording_paused.
/// </summary>
public sealed record ValuePayload<T>([property: JsonPropertyName("value")] T Value);
