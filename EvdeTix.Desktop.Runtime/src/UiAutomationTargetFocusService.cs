/*
 * Focuses the keyboard-focusable UI Automation element found at a screen point before text input.
 * The search checks the element under the point and then up to seven of its ancestors. Focus is
 * set only if that element is not already focused, and the result counts as verified when the
 * focused element's process matches the target's. Errors are reported in the returned result
 * rather than thrown, except cancellation, which is checked once before any work.
 */
using System.Windows.Automation;
using Point = System.Windows.Point;

namespace EvdeTix.Desktop.Runtime;

/// <summary>
/// Focuses the control under a resolved point before text input.
/// </summary>
public sealed class UiAutomationTargetFocusService : ITargetFocusService
{
    /// <inheritdoc />
    public Task<TargetFocusResult> FocusAsync(ScreenPoint point, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var element = FindFocusableElement(AutomationElement.FromPoint(new Point(point.X, point.Y)));
            if (element is null)
            {
                return Task.FromResult(new TargetFocusResult(true, false, null, "No focusable UI Automation element at target point."));
            }

            var focused = AutomationElement.FocusedElement;
            // Automation.Compare checks element identity, so SetFocus is skipped when the target
            // already has focus.
            if (focused is null || !Automation.Compare(focused, element))
            {
                element.SetFocus();
            }

            var actual = AutomationElement.FocusedElement;
            // Only process ids are compared, so focus on another control in the same process still
            // counts as verified.
            var verified = actual is not null && actual.Current.ProcessId == element.Current.ProcessId;
            // A programmatic name such as "ControlType.Edit" is reduced to "Edit".
            var controlType = element.Current.ControlType.ProgrammaticName?.Split('.').LastOrDefault();
            return Task.FromResult(new TargetFocusResult(
                true,
                verified,
                controlType,
                verified ? null : "Focused control did not match target process."));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other failure returns the exception's type name as the message.
            return Task.FromResult(new TargetFocusResult(true, false, null, exception.GetType().Name));
        }
    }

    private static AutomationElement? FindFocusableElement(AutomationElement? element)
    {
        var current = element;
        // Depths 0 to 7 check at most eight elements; the loop stops early when there is no
        // parent.
        for (var depth = 0; current is not null && depth < 8; depth++)
        {
            if (current.Current.IsKeyboardFocusable)
            {
                return current;
            }

            current = TreeWalker.ControlViewWalker.GetParent(current);
        }

        return null;
    }
}
