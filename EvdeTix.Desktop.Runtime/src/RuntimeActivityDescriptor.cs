/*
 * Defines the data records an activity runner works with and the interfaces it uses to send input
 * and manage windows. The descriptor record holds a parsed activity's selector, selector parts,
 * policy mode, fallback coordinates and raw JSON. Members of the two interfaces that have default
 * bodies throw NotSupportedException unless an implementation overrides them.
 */
using System.Text.Json;
using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Desktop.Runtime;

public sealed record RuntimeActivityDescriptor(
    string Type,
    string DefaultName,
    string CustomName,
    string WindowTitle,
    string Selector,
    IReadOnlyList<SelectorPart> SelectorParts,
    SelectorPolicyMode PolicyMode,
    ScreenPoint Coordinates,
    bool AllowCoordinateFallback,
    JsonElement Raw,
    JsonElement Properties,
    IReadOnlyList<JsonElement> Children)
{
    /// <summary>
    /// Returns the first name that is not blank: CustomName, then DefaultName, then Type. For
    /// example, a CustomName of "  " with a DefaultName of "Click" gives "Click".
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(CustomName) ? CustomName :
        (!string.IsNullOrWhiteSpace(DefaultName) ? DefaultName : Type);
}

public sealed record RuntimeVariableWrite(string Name, string Value);

public interface IInputDispatcher
{
    Task MoveMouseAsync(ScreenPoint point, CancellationToken cancellationToken = default);
    Task ClickAsync(ScreenPoint point, MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default);
    Task TypeTextAsync(string text, CancellationToken cancellationToken = default);
    Task SendChordAsync(IReadOnlyList<ushort> virtualKeys, CancellationToken cancellationToken = default);
    Task ScrollAsync(int delta, bool horizontal = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default body throws, so a caller must handle NotSupportedException unless the dispatcher
    /// overrides dragging.
    /// </summary>
    Task DragAsync(ScreenPoint start, ScreenPoint end, int durationMs, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("This input dispatcher does not implement dragging.");
    Task PasteTextAsync(string text, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Clipboard paste is unavailable.");
}

public interface IWindowManager
{
    Task<WindowActivationResult> ActivateWindowAsync(string windowTitle, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string title, string matchType, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Window discovery is unavailable.");
    Task ChangeAsync(string title, string action, int x, int y, int width, int height, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Window actions are unavailable.");
    Task CloseAsync(string title, string processName, bool force, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Window closing is unavailable.");
    /// <summary>
    /// By default the handle is ignored and activation goes through the title lookup in
    /// ActivateWindowAsync.
    /// </summary>
    Task<WindowActivationResult> ActivateResolvedWindowAsync(long handle, string title, CancellationToken cancellationToken = default)
        => ActivateWindowAsync(title, cancellationToken);
}

/// <summary>
/// Attempted tells "no focus was tried" apart from a failed try; ControlType and FailureReason are
/// optional details.
/// </summary>
public sealed record TargetFocusResult(bool Attempted, bool Success, string? ControlType = null, string? FailureReason = null);
