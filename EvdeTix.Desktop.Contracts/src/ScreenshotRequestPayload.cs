using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Payload for <c>screenshot</c>-kommandoen med den path billedet skal gemmes til.
/// Svaret beskrives af <see cref="HelperScreenshotPayload"/>.
/// </summary>
public sealed record ScreenshotRequestPayload(
    [property: JsonPropertyName("path")] string Path);
