using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Svar-shape for en <c>screenshot</c>-kommando: Path på billedet, Data med
/// billeddata og Error med fejlmeddelelsen hvis capture fejlede.
/// </summary>
public sealed record HelperScreenshotPayload(
    [property: JsonPropertyName("path")]  string Path,
    [property: JsonPropertyName("data")]  string? Data  = null,
    [property: JsonPropertyName("error")] string? Error = null);
