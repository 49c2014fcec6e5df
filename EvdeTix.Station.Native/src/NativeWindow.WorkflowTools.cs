/*
 * Starts a workflow run from the native window and includes helpers for workflow JSON documents.
 * RunAsync validates pending variable edits and builds an execution copy. In bridge mode, that
 * copy comes from BridgeData.PrepareWorkflow. RunAsync then records the run in history and sends
 * the copy to the automation worker. WorkflowTiming counts, scales or clears delay values at every
 * branch depth, and RecordedTextTools folds consecutive recorded typing steps into one.
 * RecordingToolbarWindow sets window styles on a native handle, and RecordingInsertion appends
 * recorded activities after a chosen step.
 */
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MS = System.Windows.Media;
using TextBlock = System.Windows.Controls.TextBlock;
using Border = System.Windows.Controls.Border;
using UserControl = System.Windows.Controls.UserControl;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// Starts a manual or scheduled run and returns once the worker has accepted the
    /// execute_workflow message, not when the run ends. Any failure after state is set rolls the UI
    /// and run history back, then rethrows.
    /// </summary>
    public async Task RunAsync(bool scheduled, JsonObject workflow)
    {
        // This reentrancy guard returns silently. _preparingRun also blocks a second start while
        // PrepareRunInputs is collecting inputs.
        if (_busy || _recording || _preparingRun) return;
        if (!_runtime.IsReady) throw new InvalidOperationException("The automation worker is unavailable. Check Execution & logs, then reopen Station.");
        _failedActivityId = _failedStep = null;
        // Commits any pending grid edit, cell first and then row. If either commit is rejected,
        // the run is refused. Scheduled runs skip this check and the next one because no edit is
        // in progress for them.
        if (!scheduled && _variableTable is not null && (!_variableTable.CommitEdit(DataGridEditingUnit.Cell, true) || !_variableTable.CommitEdit(DataGridEditingUnit.Row, true)))
        {
            throw new InvalidOperationException("Correct the marked variable fields before running.");
        }
        if (!scheduled && _invalidVariableEdits.Count > 0)
        {
            throw new InvalidOperationException("Correct the marked variable fields before running.");
        }
        // Bridge input applies only to manual runs in bridge mode. Scheduled runs always use the
        // saved workflow unchanged.
        var bridge = !scheduled && _mode == "bridge";
        var prepared = bridge ? BridgeData.PrepareWorkflow(workflow, _bridgeInput, _bridgeIsJson, _bridgeVariable, _bridgeOutputNames) : workflow;
        // Without a bridge, prepared is the caller's workflow, so the clone keeps variable removal
        // and minimumStepGapMs out of the stored document.
        var execution = (JsonObject)prepared.DeepClone();
        if (execution["variables"] is JsonArray executionVariables)
        {
            // ToArray takes a snapshot first, because removing items from the JsonArray while
            // enumerating it would throw.
            foreach (var item in executionVariables.OfType<JsonObject>().Where(v => v["isDisabled"]?.GetValue<bool>() ?? false).ToArray())
            {
                executionVariables.Remove(item);
            }
        }
        execution["minimumStepGapMs"] = _minimumStepGap;
        if (!scheduled)
        {
            _preparingRun = true;
            // If PrepareRunInputs returns false, the run is abandoned before any busy state or
            // history entry exists. The finally block clears the flag even if it throws.
            try { if (!PrepareRunInputs(execution)) return; } finally { _preparingRun = false; }
        }
        _bridgeRun = bridge; _busy = true; _activeRunId = null; _pause = null; _changes.Clear();
        _runStatus.Text = "Execution: Running · " + workflow["name"]?.ToString();
        Render();
        _logEntries.Clear();
        _logProjectId = workflow["projectId"]?.ToString();
        try
        {
            // Scheduled runs are labelled "scheduled", and manual runs use the current mode name.
            _activeRunId = await _runHistory.BeginAsync(workflow, scheduled ? "scheduled" : _mode);
            MinimizeRunWindow(scheduled);
            // Awaiting an empty delegate at ApplicationIdle lets the dispatcher finish pending
            // layout and rendering, including the minimize, before the send.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // This re-check covers the idle wait above, during which the window may have closed or
            // the desktop may have become non-interactive.
            if (_closing || _closed || (scheduled && !SchedulerDesktop.IsInteractive())) throw new InvalidOperationException("The Windows desktop is no longer available.");
            await _runtime.SendAsync("execute_workflow", JsonSerializer.Deserialize<JsonElement>(execution.ToJsonString()));
        }
        catch (Exception error)
        {
            _busy = false;
            _runStatus.Text = "Execution: Failed to start";
            // A history record is completed as failed only if BeginAsync produced an id.
            if (_activeRunId is not null) await _runHistory.CompleteAsync(_activeRunId, false);
            _activeRunId = null;
            RestoreRunWindow(false);
            Render();
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
public static class BridgeData
{
    /// <summary>
    /// The size limit counts UTF-8 bytes, not characters. Text mode wraps the input as a JSON
    /// string value. JSON mode parses with a nesting limit of 64, and the literal null gives a null
    /// node.
    /// </summary>
    public static JsonNode Parse(string text, bool json) =>
        System.Text.Encoding.UTF8.GetByteCount(text) > 1048576 ? throw new InvalidDataException("Bridge input must be smaller than 1 MiB.")
        : !json ? JsonValue.Create(text)! : System.Text.Json.Nodes.JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = 64 });

    public static System.Text.Json.Nodes.JsonObject PrepareWorkflow(System.Text.Json.Nodes.JsonObject document, string input, bool json, string variable, string outputs)
    {
        // A name like "order_1" passes, while "1order" or "order-1" is rejected.
        if (string.IsNullOrWhiteSpace(variable) || variable.Length > 128 || !System.Text.RegularExpressions.Regex.IsMatch(variable, "^[A-Za-z_][A-Za-z0-9_]*$")) throw new InvalidDataException("Choose an input variable name using letters, numbers and underscores.");
        // Parse also runs in text mode so that the 1 MiB limit applies to both modes.
        var parsed = Parse(input, json);
        var runDocument = (JsonObject)document.DeepClone();
        // Assumes the document has a variables array.
        var variables = (JsonArray)runDocument["variables"]!;
        var existing = variables.OfType<JsonObject>().FirstOrDefault(v => v["name"]?.ToString() == variable);
        // Refuses to write into a secure, credential or disabled variable of the same name.
        if (existing?["isSecure"]?.GetValue<bool>() == true || existing?["type"]?.ToString() == "credential" || (existing?["isDisabled"]?.GetValue<bool>() == true)) throw new InvalidDataException("Bridge input requires an enabled, non-secure variable.");
        // JSON mode stores the reserialized parse, with whitespace normalized and a null literal
        // becoming "null". Text mode stores the raw input.
        var text = json ? parsed?.ToJsonString() ?? "null" : input;
        // An existing variable keeps its id and type and only its value changes. Otherwise a
        // string variable is added with a new GUID id.
        if (existing is not null) existing["value"] = text;
        else variables.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = variable, ["type"] = "string", ["value"] = text });
        // Output names are trimmed, empty entries dropped and duplicates removed, so " a, b,,a "
        // becomes ["a","b"].
        runDocument["bridgeOutputVariables"] = new JsonArray(outputs.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().Select(n => JsonValue.Create(n)!).ToArray());
        return runDocument;
    }
}
internal static class RecordingToolbarWindow
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(nint window, int index, int value);
    [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity")] private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    /// <summary>
    /// Index -20 is the extended window style. The added style stops the window from being
    /// activated when clicked, and the affinity keeps it out of screen captures.
    /// </summary>
    internal static void Configure(nint window)
    {
        SetWindowLong(window, -20, GetWindowLong(window, -20) | 0x08000000); // WS_EX_NOACTIVATE
        SetWindowDisplayAffinity(window, 0x00000011); // WDA_EXCLUDEFROMCAPTURE
    }
}

public static class WorkflowTiming
{
    /// <summary>
    /// Returns true if any activity at any branch depth has a positive delayBefore or delayAfter. A
    /// delay's duration also counts when includeWaits is set or the delay is a recorded pause.
    /// Values that do not parse are ignored.
    /// </summary>
    public static bool HasPauses(JsonArray items, bool includeWaits) => items.OfType<JsonObject>().Any(a =>
        ((JsonObject)a["properties"]!).Any(p => (p.Key is "delayBefore" or "delayAfter" || ((includeWaits || a["recordedPause"]?.GetValue<bool>() == true) && a["type"]?.ToString() == "delay" && p.Key == "duration")) && double.TryParse(p.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0) ||
        WorkspaceStore.BranchKeys.Any(k => a[k] is JsonArray nested && HasPauses(nested, includeWaits)));

    /// <summary>
    /// Counts positive timing values and sums them, recursing into branches. A non-recorded delay
    /// with duration 500 and delayAfter 100 yields (1, 100) when includeWaits is false, and (2,
    /// 600) when it is true.
    /// </summary>
    public static (int Count, double Milliseconds) Summary(JsonArray items, bool includeWaits = true)
    {
        int count = 0; double milliseconds = 0;
        foreach (var item in items.OfType<JsonObject>())
        {
            var props = (JsonObject)item["properties"]!;
            foreach (var key in item["type"]?.ToString() == "delay" && (includeWaits || item["recordedPause"]?.GetValue<bool>() == true) ? new[] { "duration", "delayBefore", "delayAfter" } : new[] { "delayBefore", "delayAfter" })
            {
                if (double.TryParse(props[key]?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0) { count++; milliseconds += value; }
            }
            foreach (var key in WorkspaceStore.BranchKeys)
                if (item[key] is JsonArray branch) { var nested = Summary(branch, includeWaits); count += nested.Count; milliseconds += nested.Milliseconds; }
        }
        return (count, milliseconds);
    }

    /// <summary>
    /// Rewrites the same keys Summary reads, including zero values, so uniform also fills delays
    /// that were 0. Missing or non-numeric keys are left alone.
    /// </summary>
    public static void Change(JsonArray items, string mode, double value, bool includeWaits)
    {
        // For scale, value is a percentage from 0 to 100. For uniform and remove, it is
        // milliseconds up to 60000.
        if (mode is not ("scale" or "uniform" or "remove") || !double.IsFinite(value) || value < 0 || value > (mode == "scale" ? 100 : 60000)) throw new ArgumentOutOfRangeException(nameof(value));
        foreach (var item in items.OfType<JsonObject>())
        {
            var props = (JsonObject)item["properties"]!;
            foreach (var key in item["type"]?.ToString() == "delay" && (includeWaits || item["recordedPause"]?.GetValue<bool>() == true) ? new[] { "duration", "delayBefore", "delayAfter" } : new[] { "delayBefore", "delayAfter" })
                if (double.TryParse(props[key]?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var old) && old >= 0)
                    props[key] = mode == "remove" ? 0 : mode == "uniform" ? (int)value : (int)Math.Clamp(Math.Round(old * value / 100), 0, int.MaxValue);
            foreach (var key in WorkspaceStore.BranchKeys)
                if (item[key] is JsonArray branch) Change(branch, mode, value, includeWaits);
        }
    }
}

public static class RecordedTextTools
{
    /// <summary>
    /// Merges the selected type steps into the first selected one and removes the rest of the range
    /// from scope. Recorded pauses between them are absorbed. All checks run before anything is
    /// mutated, so a rejected selection leaves scope unchanged.
    /// </summary>
    public static JsonObject Combine(JsonArray scope, IReadOnlySet<string> selected)
    {
        var selectedItems = scope.OfType<JsonObject>().Select((a, i) => (Action: a, Index: i)).Where(x => selected.Contains(x.Action["id"]?.ToString() ?? "")).ToArray();
        if (selectedItems.Length < 2) throw new InvalidOperationException("Select at least two consecutive Type Text activities.");
        var first = selectedItems[0].Action;
        var firstProperties = first["properties"] as JsonObject ?? throw new InvalidOperationException("Missing text properties.");
        // The range spans from the first to the last selected step inclusive. Any unselected step
        // inside it must be a plain recorded pause.
        var range = scope.Skip(selectedItems[0].Index).Take(selectedItems[^1].Index - selectedItems[0].Index + 1).OfType<JsonObject>().ToArray();
        var target = TargetKey(first);
        var parentGroup = first["visualGroupId"]?.ToString();
        var combined = string.Empty;
        double milliseconds = 0;
        foreach (var action in range)
        {
            if (action["visualGroupId"]?.ToString() != parentGroup) throw new InvalidOperationException("Combine text inside the same visual group.");
            if (action["type"]?.ToString() == "delay" && action["recordedPause"]?.GetValue<bool>() == true)
            {
                if (action["isDisabled"]?.GetValue<bool>() == true || !string.IsNullOrEmpty(action["annotation"]?.ToString()) || action["isBookmarked"]?.GetValue<bool>() == true || action["properties"]?["breakpoint"]?.GetValue<bool>() == true)
                    throw new InvalidOperationException("A recorded pause has debugging or annotation settings. Keep it separate.");
                // A missing duration counts as 0, and an invalid one throws.
                milliseconds += RecordedNumber(action["properties"]?["duration"] ?? JsonValue.Create(0)); continue;
            }
            if (action["type"]?.ToString() != "type" || !selected.Contains(action["id"]?.ToString() ?? "") || TargetKey(action) != target) throw new InvalidOperationException("Select consecutive text steps in the same field, without clicks or hotkeys between them.");
            var properties = (JsonObject)action["properties"]!;
            if (action["isDisabled"]?.GetValue<bool>() == true || properties["sensitive"]?.GetValue<bool>() == true) throw new InvalidOperationException("Disabled or sensitive steps cannot be combined.");
            // The first step survives the merge, so its own settings are kept. A later step's
            // settings would be lost, so they are rejected.
            if (!ReferenceEquals(action, first) && (properties["clearBefore"]?.GetValue<bool>() == true || !string.IsNullOrEmpty(action["annotation"]?.ToString()) || action["isBookmarked"]?.GetValue<bool>() == true || properties["breakpoint"]?.GetValue<bool>() == true)) throw new InvalidOperationException("A later text step has clear, breakpoint, bookmark or annotation settings. Keep it separate.");
            if (!string.IsNullOrEmpty(properties["hotkeyAfter"]?.ToString())) throw new InvalidOperationException("Text steps with a trailing hotkey must remain separate.");
            combined += properties["text"]?.ToString();
            milliseconds += RecordedNumber(properties["delayAfter"] ?? JsonValue.Create(0));
            // Timing example: "ab" with delayAfter 100, then a 400 ms pause, then "cd" with
            // delayBefore 50 and delayAfter 20. The merged step is "abcd" with delayAfter 570. The
            // first step's delayBefore is kept as is.
            if (!ReferenceEquals(action, first)) milliseconds += RecordedNumber(properties["delayBefore"] ?? JsonValue.Create(0));
        }
        // Text is limited to 100,000 characters, and the total gap must stay within the 60000 ms
        // that Change also allows.
        if (combined.Length > 100_000 || milliseconds > 60000) throw new InvalidOperationException("This selection is too long to combine without losing timing. Combine a smaller section.");
        firstProperties["text"] = combined;
        firstProperties["delayAfter"] = (int)Math.Round(milliseconds);
        first["combinedRecording"] = true;
        foreach (var removed in range.Skip(1)) scope.Remove(removed);
        return first;
    }

    /// <summary>
    /// Steps count as the same field only when all five properties serialize to identical JSON
    /// text. A missing property contributes an empty segment.
    /// </summary>
    internal static string TargetKey(JsonObject action)
    {
        return string.Join("|", new[] { "selector", "selectorParts", "windowTitle", "x", "y" }.Select(name => action["properties"]?[name]?.ToJsonString() ?? ""));
    }

    internal static double RecordedNumber(JsonNode? value)
    {
        // Rejects null, unparsable, infinite or negative values.
        if (!double.TryParse(value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var milliseconds) || !double.IsFinite(milliseconds) || milliseconds < 0) throw new InvalidOperationException("Invalid recorded pause.");
        return milliseconds;
    }
}
/// <summary>
/// Holds a position so that recorded activities land in order after an anchor step.
/// </summary>
internal sealed class RecordingInsertion
{
    private readonly JsonArray _steps; private int _index; private readonly string? _group;
    /// <summary>
    /// If there is no anchor or it is not in steps, activities append at the end with no group.
    /// With the anchor at index 2, the first insert goes to 3, the next to 4, and each takes the
    /// anchor's visual group.
    /// </summary>
    internal RecordingInsertion(JsonArray steps, JsonObject? after) { _steps = steps; var relative = after is null ? -1 : steps.IndexOf(after); _index = relative < 0 ? steps.Count : relative + 1; if (relative >= 0) _group = after!["visualGroupId"]?.ToString(); }
    /// <summary>
    /// Overwrites any group already set on the activity whenever an anchor group exists.
    /// </summary>
    internal void Insert(JsonObject activity) { if (_group is not null) activity["visualGroupId"] = _group; _steps.Insert(_index++, activity); }
}
