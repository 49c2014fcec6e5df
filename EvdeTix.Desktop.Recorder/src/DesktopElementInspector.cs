using System.Windows.Automation;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Desktop.Recorder;

public interface IHighlightService
{
    Task ShowAsync(HighlightPresentation presentation, CancellationToken cancellationToken = default);
}

/// <summary>
/// One inspected target. Metadata is the element description sent on as element_info, with
/// snake_case keys; SelectorParts leave the window out, WindowTitle carries it.
/// </summary>
public sealed record ElementInspectionResult(
    int X,
    int Y,
    ElementBounds? Bounds,
    IReadOnlyDictionary<string, object?> Metadata,
    string Selector,
    string SelectorEngine,
    string WindowTitle,
    IReadOnlyList<SelectorPart> SelectorParts,
    int SelectorConfidence,
    string? SelectorQuality,
    string? CaptureField = null);

/// <summary>
/// Reads the element at a screen point (or the focused one) through UI Automation and describes
/// it with a selector built by the selector parser and scored by the confidence scorer.
/// </summary>
public sealed class DesktopElementInspector
{
    private readonly SelectorParser _parser = new();
    private readonly SelectorConfidenceScorer _scorer = new();

    /// <summary>
    /// Where UI Automation gives no element, the result is the point itself.
    /// </summary>
    public ElementInspectionResult Inspect(int x, int y, int ownerPid = 0)
    {
        try
        {
            if (AutomationElement.FromPoint(new System.Windows.Point(x, y)) is { } element)
                return Describe(UiAutomationSelectorResolver.ToSnapshot(element), x, y, ownerPid);
        }
        catch (Exception)
        {
        }

        return Coordinates(x, y);
    }

    /// <summary>
    /// The element with keyboard focus, at the centre of its bounds; null when none can be read.
    /// </summary>
    public ElementInspectionResult? InspectFocused(int ownerPid = 0)
    {
        try
        {
            if (AutomationElement.FocusedElement is not { } element) return null;
            var snapshot = UiAutomationSelectorResolver.ToSnapshot(element);
            var cursor = System.Windows.Forms.Cursor.Position;
            return snapshot.Bounds is { IsEmpty: false } bounds
                ? Describe(snapshot, bounds.CenterX, bounds.CenterY, ownerPid)
                : Describe(snapshot, cursor.X, cursor.Y, ownerPid);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public ElementInspectionResult Describe(ElementSnapshot element, int x, int y, int ownerPid = 0)
    {
        // The parser drops blank parts and the window anchor of a taskbar-like selector.
        var definition = _parser.Parse(string.Empty, new SelectorPart[]
        {
            new("auto_id", element.AutomationId),
            new("title", element.Name),
            new("control_type", element.ControlType),
            new("class_name", element.ClassName),
            new("process_name", element.ProcessName),
            new("window_class", element.WindowClass),
            new("ancestor_name", element.AncestorName),
            new("ancestor_auto_id", element.AncestorAutomationId),
            new("window_title", element.WindowTitle)
        }).Definition;
        var parts = definition.Parts.Where(part => part.Key != "window_title").ToArray();
        var window = definition.WindowTitle ?? string.Empty;
        var confidence = _scorer.Score(_parser.ToCriteria(definition), window, SelectorPolicyMode.Balanced);
        var quality = Quality(confidence);
        // The parser unescapes a criterion and the window once each, so a backslash is doubled. An
        // escaped '=' also keeps "@window=" inside a value from reading as the anchor.
        var selector = "uia:" + string.Join(",", parts.Select(part => $"{part.Key}={part.Value.Replace("\\", "\\\\").Replace(",", "\\,").Replace("=", "\\=")}"))
            + (string.IsNullOrWhiteSpace(window) ? string.Empty : "@window=" + window.Replace("\\", "\\\\"));
        var owned = int.TryParse(element.ProcessId, out var processId) && (processId == Environment.ProcessId || (ownerPid > 0 && processId == ownerPid));
        var metadata = new Dictionary<string, object?>
        {
            ["type"] = "uia",
            ["selector"] = selector,
            ["selector_parts"] = parts.Select(part => new SelectorPartContract(part.Key, part.Value, part.Enabled, part.Label)).ToArray(),
            ["window_title"] = window,
            ["name"] = element.Name,
            ["automation_id"] = element.AutomationId,
            ["control_type"] = element.ControlType,
            ["class_name"] = element.ClassName,
            ["framework_id"] = element.FrameworkId,
            ["process_id"] = element.ProcessId,
            ["process_name"] = element.ProcessName,
            ["window_class"] = element.WindowClass,
            ["rect"] = element.Bounds is { } rect ? new { left = rect.Left, top = rect.Top, right = rect.Right, bottom = rect.Bottom } : null,
            ["is_password"] = element.IsPassword,
            ["station_owned"] = owned,
            ["selector_confidence"] = confidence.Score,
            ["selector_quality"] = quality
        };
        return new ElementInspectionResult(x, y, element.Bounds, metadata, selector, "uia", window, parts, confidence.Score, quality);
    }

    /// <summary>
    /// Strong meets the Strict threshold, good the Balanced one.
    /// </summary>
    internal static string Quality(SelectorConfidenceResult confidence) =>
        confidence.Score >= SelectorConfidenceScorer.GetThreshold(SelectorPolicyMode.Strict) ? "strong"
        : confidence.Score >= SelectorConfidenceScorer.GetThreshold(SelectorPolicyMode.Balanced) ? "good" : "weak";

    private static ElementInspectionResult Coordinates(int x, int y)
    {
        var selector = $"coordinates:{x},{y}";
        var metadata = new Dictionary<string, object?> { ["type"] = "coordinates", ["selector"] = selector, ["selector_parts"] = Array.Empty<object>(), ["window_title"] = "" };
        return new ElementInspectionResult(x, y, null, metadata, selector, "coordinates", "", Array.Empty<SelectorPart>(), 0, "coordinates");
    }
}
