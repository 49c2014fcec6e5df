/*
 * Performs one semantic UI Automation action on a control that was located earlier. It first
 * re-finds the control by window handle or by the centre of its bounds. It then refuses to act
 * unless the process id, automation id, name and control type still match the snapshot, and unless
 * the control is enabled and on screen. The action is then carried out through the Value, Toggle
 * or SelectionItem pattern. The work runs synchronously and returns an already completed task.
 */
using EvdeTix.Desktop.Selectors;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Automation;

namespace EvdeTix.Desktop.Runtime;
public sealed class UiAutomationElementActionService : IElementActionService
{
    public Task ApplyAsync(ElementSnapshot snapshot, string action, string value, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var element = snapshot.Handle != nint.Zero ? AutomationElement.FromHandle(snapshot.Handle)
            : snapshot.Bounds is { } point ? AutomationElement.FromPoint(new System.Windows.Point(point.CenterX, point.CenterY))
            : throw new InvalidOperationException("Control has no current UIA location.");
        var current = element.Current;
        // The control type is compared by its last dotted segment, so "ControlType.CheckBox"
        // matches a snapshot of "CheckBox".
        var changed = current.ProcessId.ToString() != snapshot.ProcessId
            || current.AutomationId != snapshot.AutomationId || current.Name != snapshot.Name
            || current.ControlType.ProgrammaticName.Split('.').Last() != snapshot.ControlType;
        if (changed)
            throw new InvalidOperationException("Control changed after resolution. No semantic action was sent.");
        if (!current.IsEnabled || current.IsOffscreen) throw new InvalidOperationException("Control is disabled or off screen.");
        switch (action)
        {
            case "set_value":
                if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out var valuePattern) || ((ValuePattern)valuePattern).Current.IsReadOnly) throw new NotSupportedException("Control does not expose a writable UIA Value pattern.");
                ((ValuePattern)valuePattern).SetValue(value);
                break;
            case "set_checked":
                if (!element.TryGetCurrentPattern(TogglePattern.Pattern, out var togglePattern)) throw new NotSupportedException("Control does not expose UIA Toggle.");
                var toggle = (TogglePattern)togglePattern;
                // Any value other than the exact string "true" means unchecked.
                var desired = value == "true" ? ToggleState.On : ToggleState.Off;
                // Up to three toggles let a three-state control cycle through to the desired
                // state. Cancellation is checked before each toggle.
                for (var attempt = 0; attempt < 3 && toggle.Current.ToggleState != desired; attempt++) { token.ThrowIfCancellationRequested(); toggle.Toggle(); }
                if (toggle.Current.ToggleState != desired) throw new InvalidOperationException("Control did not reach the requested checked state.");
                break;
            case "select_item":
                // Expanding first lets a collapsed list or combo box expose its items as
                // descendants.
                if (element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out var expandPattern)) ((ExpandCollapsePattern)expandPattern).Expand();
                // Items are matched by exact Name. Zero matches or more than one match fail
                // instead of guessing.
                var matches = element.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, value));
                if (matches.Count != 1 || !matches[0].TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selectPattern)) throw new InvalidOperationException("Select Item requires exactly one matching item exposing UIA SelectionItem.");
                ((SelectionItemPattern)selectPattern).Select();
                break;
            default: throw new NotSupportedException("Unknown semantic action.");
        }
        token.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
}
/// <summary>
/// Carries a failed process's standard error text alongside the message.
/// </summary>
public sealed class ProcessExecutionException(string message, string standardError) : InvalidOperationException(message) { public string StandardError { get; } = standardError; }
