using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Et enkelt led i en selector, udvekslet mellem brain'en og helperen.
///
/// Camelcase-feltnavne i JSON:
///   key, value, enabled, label
/// </summary>
public sealed record SelectorPartContract(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("enabled")] bool Enabled = true,
    [property: JsonPropertyName("label")] string? Label = null);
