using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Desktop.Runtime;

/// <summary>
/// Minimal target description used by runtime activities.
/// </summary>
/// <param name="ActivityType">Activity name.</param>
/// <param name="Selector">Selector string.</param>
/// <param name="SelectorParts">Optional parts alternative.</param>
/// <param name="WindowTitle">Optional window title filter.</param>
/// <param name="PolicyMode">Selector policy mode.</param>
/// <param name="Coordinates">Fallback coordinates.</param>
/// <param name="RequireTarget">Whether a target is mandatory.</param>
/// <param name="AllowCoordinateFallback">Whether coordinates may satisfy the request.</param>
public sealed record TargetRequest(
    string ActivityType,
    string? Selector,
    IReadOnlyList<SelectorPart> SelectorParts,
    string? WindowTitle,
    SelectorPolicyMode PolicyMode,
    ScreenPoint? Coordinates,
    bool RequireTarget,
    bool AllowCoordinateFallback);

/// <summary>
/// Resolved target metadata.
/// </summary>
/// <param name="Success">Whether a usable target was found.</param>
/// <param name="Element">Resolved element if selector based.</param>
/// <param name="Coordinates">Resolved coordinates.</param>
/// <param name="Resolution">Selector diagnostics when available.</param>
/// <param name="UsedCoordinateFallback">Whether fallback coordinates were used.</param>
public sealed record ResolvedTarget(
    bool Success,
    ElementSnapshot? Element,
    ScreenPoint? Coordinates,
    SelectorResolutionResult? Resolution,
    bool UsedCoordinateFallback);

/// <summary>
/// Exception raised when a required target cannot be resolved.
/// </summary>
public sealed class RuntimeTargetResolutionException : Exception
{
    /// <summary>
    /// Initializes the exception.
    /// </summary>
    /// <param name="message">Exception message.</param>
    /// <param name="resolution">Optional resolution result.</param>
    public RuntimeTargetResolutionException(string message, SelectorResolutionResult? resolution = null)
        : base(message)
    {
        // Null when the request had neither a selector nor coordinates. When selector resolution
        // failed without a usable coordinate fallback, this holds that attempt, including its
        // candidate count and diagnostics.
        Resolution = resolution;
    }

    /// <summary>
    /// Optional resolution result.
    /// </summary>
    public SelectorResolutionResult? Resolution { get; }
}
