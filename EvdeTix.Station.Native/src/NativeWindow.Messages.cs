/*
 * Turns messages from the desktop runtime into Station state. Execution status and completion,
 * target indication, highlight results, hotkeys and recorder events each arrive through Receive,
 * which updates the run status line, the execution log and the workflow document. Recorder events
 * become activities, and a delay step is inserted between them for each pause. Every log line goes
 * into the shared _logEntries collection, which the main log list and any detached log views
 * display through ConfigureLogView. The file also holds view presets, import and export, theme
 * toggling and the save-then-close sequence.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;
using WpfPoint = System.Windows.Point;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// Dispatches on message.Type and ignores types it does not know. Any exception is caught and
    /// logged by its type name only, so a malformed payload never escapes to the transport.
    /// </summary>
    private void Receive(DesktopMessageEnvelope message)
    {
        try
        {
            if (message.Type == "helper_execution_complete")
            {
                var result = DesktopJsonProtocol.DeserializePayload<ExecutionCompletePayload>(message);
                // Busy, the debug pause and pending variable changes are cleared first, so the
                // Render at the end shows an idle editor.
                _busy = false;
                _pause = null;
                _changes.Clear();
                // _activeRunId is cleared before SaveRunCompletionAsync starts. A repeated
                // completion message then finds null and saves nothing.
                var completedId = _activeRunId;
                if (completedId is not null)
                {
                    _activeRunId = null;
                    Guard(() => SaveRunCompletionAsync(completedId, result?.Success ?? false));
                }
                // For bridge runs the outcome is stored as indented JSON holding success, error
                // and outputs. A missing payload counts as success false.
                if (_bridgeRun)
                {
                    _bridgeResult = JsonSerializer.Serialize(new { success = result?.Success ?? false, error = result?.Error, outputs = result?.Outputs }, new JsonSerializerOptions { WriteIndented = true });
                    _bridgeRun = false;
                }
                // The failure text prefers the first failed step seen in status messages, then the
                // payload error, then a fixed text. For example, a recorded "Step 3 (click): not
                // found" yields "Execution: Failed · Step 3 (click): not found".
                _runStatus.Text = result?.Success ?? false ? "Execution: Completed" : $"Execution: Failed · {_failedStep ?? result?.Error ?? "The worker returned no error details."}";
                FinishScheduledRun(result?.Success ?? false ? "Completed" : "Failed · See Execution & logs.");
                // The log line links to the failed activity only when Success is explicitly false.
                // A null result gives null here, so that line has no link.
                Log(_runStatus.Text, result?.Success == false ? _failedActivityId : null);
                RestoreRunWindow(false);
                Render();
                return;
            }
            if (message.Type == "helper_execution_status")
            {
                var status = DesktopJsonProtocol.DeserializePayload<ExecutionStatusPayload>(message);
                if (status is null) return;
                if (status.Status == "running")
                    _failedStep = _failedActivityId = null;
                if (status.Status == "failed" && !string.IsNullOrWhiteSpace(status.Error))
                {
                    // For example, Index 4, ActivityType "click" and Error "timeout" give "Step 4
                    // (click): timeout". Without an index the text starts with "Activity".
                    var stepLabel = status.Index is int index ? $"Step {index}" : "Activity";
                    var step = $"{stepLabel} ({status.ActivityType ?? status.Activity ?? "unknown"}): {status.Error}";
                    // Only the first failure is kept for the final status line, but every failure
                    // is logged with its activity id.
                    if (_failedStep is null)
                    {
                        _failedStep = step;
                        _failedActivityId = status.ActivityId;
                    }
                    Log(step, status.ActivityId);
                }
                _runStatus.Text = $"Execution: {status.Status} · {status.Activity}";
                if (!string.IsNullOrWhiteSpace(status.LogMessage)) Log(status.LogMessage);
                // A Debug object marks a paused run. It becomes _pause, pending changes are
                // discarded, and the window is restored in run mode.
                if (status.Debug is not null)
                {
                    _pause = status.Debug;
                    _changes.Clear();
                    RestoreRunWindow(true);
                    Render();
                }
                return;
            }
            if (message.Type == "indicate_result")
            {
                var payload = message.Payload;
                var activityId = payload.GetProperty("activityId").GetString();
                // Results for selector indication carry a prefixed id. They complete only the
                // pending request with the same RequestId, and stale ones are ignored without
                // restoring the window.
                if (activityId?.StartsWith(SelectorIndicationPrefix, StringComparison.Ordinal) == true)
                {
                    if (_selectorIndication is { } selectorIndication &&
                        selectorIndication.RequestId == activityId)
                        selectorIndication.Result.TrySetResult(payload.Clone());
                    return;
                }
                // An ordinary indication result ends indication mode and brings the window back to
                // normal and focused, whether or not it succeeded.
                _indicating = false;
                WindowState = WindowState.Normal;
                Activate();
                // Searches the whole activity tree, branches included. This relies on
                // _document["activities"] being a JsonArray.
                var activity = Find((JsonArray)_document["activities"]!, activityId!);
                // The target is applied only when the payload has no error. If the activity is not
                // found and no error is present, nothing is shown.
                if (activity is not null && !payload.TryGetProperty("error", out _))
                {
                    ApplyChosenTarget(activity, payload);
                    Changed();
                    RenderWorkflow();
                    RenderProperties();
                }
                else if (payload.TryGetProperty("error", out var error))
                    MessageBox.Show(this, error.GetString(), "Choose target");
                return;
            }
            if (message.Type == "helper_recording_event")
            {
                Record(message.Payload);
                return;
            }
            if (message.Type == "highlight_result")
            {
                var highlight = DesktopJsonProtocol.DeserializePayload<HighlightResultPayload>(message);
                if (highlight is not null)
                {
                    // A highlight without a RequestId is only logged. One with a RequestId
                    // completes the pending selector highlight only when the ids match; any other
                    // is dropped. A null payload falls through and matches no later branch.
                    if (highlight.RequestId is null)
                        Log(DescribeHighlight(highlight));
                    else if (_selectorHighlight is { } selectorHighlight &&
                        selectorHighlight.RequestId == highlight.RequestId)
                        selectorHighlight.Result.TrySetResult(highlight);
                    return;
                }
            }
            // The hotkey is acted on only while recording, and then toggles recording.
            if (message.Type == "helper_hotkey" && _recording)
            {
                Guard(ToggleRecordingAsync);
                return;
            }
        }
        catch (Exception ex)
        {
            Log($"Station could not apply a runtime update: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Depth-first search that returns the first object whose "id" string equals id. It descends
    /// into every array stored under WorkspaceStore.BranchKeys and skips non-object entries. It
    /// returns null when nothing matches.
    /// </summary>
    private static JsonObject? Find(JsonArray items, string id) { foreach (var item in items.OfType<JsonObject>()) { if (item["id"]?.ToString() == id) return item; foreach (var key in WorkspaceStore.BranchKeys) if (item[key] is JsonArray branch) { var found = Find(branch, id); if (found is not null) return found; } } return null; }
    private void Record(JsonElement raw)
    {
        // The raw element is reparsed into a mutable node. Non-object payloads are ignored, and
        // every event is dropped while recording is off.
        if (JsonNode.Parse(raw.GetRawText()) is not JsonObject recording) return;
        var kind = recording["event_type"]?.ToString();
        if (!_recording) return;
        switch (kind)
        {
            // Lifecycle events are handled by the switch and return without adding any activity.
            case "recording_started":
                _recordingTransition = false;
                if (!_hideToolbarThisSession) ShowRecordingToolbar();
                return;
            case "recording_paused":
                ApplyRecordingPause(true);
                return;
            case "recording_resumed":
                ApplyRecordingPause(false);
                return;
            case "recording_stop_requested":
                Guard(() => StopRecordingAsync(false));
                return;
            case "recording_stopped" or "recording_error":
                Guard(() => FinishRecordingAsync(recording["data"]?["error"]?.ToString()));
                return;
        }
        if (kind == "text_compose") { Guard(ComposeRecordedTextAsync); return; }
        if (kind == "compose_error") { MessageBox.Show(recording["data"]?["error"]?.ToString() ?? "Text composer failed.", "Record text"); return; }
        // A pasted value is one final action; later keystrokes/clicks are a new record stage rather than a duplicate paste.
        if (recording["data"]?["source"]?.ToString() == "composed") _lastRecordedTimestamp = null;
        // Only these four kinds become activities; every other kind is ignored.
        if (kind is not ("click" or "type" or "hotkey" or "scroll")) return;
        var activity = RecordedStep(kind, recording);
        // Persist pauses as regular workflow data; replaying them avoids a timing-only condition in every exported path.
        if (recording["timestamp"] is JsonValue timestamp && timestamp.TryGetValue<double>(out var now) && double.IsFinite(now))
        {
            if (_lastRecordedTimestamp is { } previous && now > previous)
            {
                // The gap is converted from seconds to milliseconds and capped at one hour. For
                // example, previous 10.0 and now 12.345 give a 2345 ms delay. Gaps under 100 ms
                // add no delay.
                var milliseconds = (int)Math.Min(3_600_000, Math.Round((now - previous) * 1000));
                if (milliseconds >= 100)
                {
                    var delay = ActivityCatalog.Create("delay");
                    delay["name"] = "Recorded pause";
                    delay["properties"]!["duration"] = milliseconds;
                    delay["recordedPause"] = true;
                    // The delay is inserted before the step, so a replay waits first and then
                    // acts.
                    _recordingCursor!.Insert(delay);
                }
            }
            // Any finite timestamp becomes the new reference, even one not later than the
            // previous, which then adds no pause.
            _lastRecordedTimestamp = now;
        }
        _recordingCursor!.Insert(activity);
        Changed(); RenderWorkflow();
    }

    /// <summary>
    /// The activity for one recorded click, text, hotkey or scroll event, as the Station and the
    /// Record steps window store it.
    /// </summary>
    internal static JsonObject RecordedStep(string kind, JsonObject recording)
    {
        var activity = ActivityCatalog.Create(kind);
        var props = (JsonObject)activity["properties"]!;
        // Missing data is treated as an empty object, so the lookups below return null instead of
        // failing.
        var data = recording["data"] as JsonObject ?? [];
        var element = recording["element_info"] as JsonObject;
        // Classification is a recorder property, and typed text inherits it from the focused field so neither
        // secrets nor account identifiers become useful in the project file, screenshot or execution evidence.
        var sensitive = data["sensitive"]?.GetValue<bool>() == true || element?["is_password"]?.GetValue<bool>() == true;
        // Recorder fields are deep-cloned, so the activity shares no nodes with the recording
        // payload.
        foreach (var key in new[] { "x", "y", "text", "keys", "direction", "amount", "horizontal" }) if (data[key] is not null) props[key] = data[key]!.DeepClone();
        // A click without click_type defaults to "left".
        if (kind == "click") props["clickType"] = data["click_type"]?.DeepClone() ?? "left";
        // The wheel delta is stored as a magnitude, so -120 becomes 120. The direction copied
        // above is kept separately.
        if (kind == "scroll" && data["wheel_delta"] is JsonValue wheel && wheel.TryGetValue<int>(out var rawDelta)) props["wheelDelta"] = Math.Abs(rawDelta);
        if (element is not null)
        {
            props["elementInfo"] = element.DeepClone();
            // Snake-case recorder keys are renamed to the camelCase property names the activity
            // uses.
            foreach (var (from, to) in new[] { ("selector", "selector"), ("selector_parts", "selectorParts"), ("window_title", "windowTitle") })
                if (element[from] is not null) props[to] = element[from]!.DeepClone();
            // The engine is "coordinates" when the selector is empty or starts with "coordinates:"
            // in any letter case. Otherwise it is "auto". Coordinate fallback is enabled for any
            // recorded element.
            props["selectorEngine"] = props["selector"]?.ToString().StartsWith("coordinates:", StringComparison.OrdinalIgnoreCase) == true || string.IsNullOrWhiteSpace(props["selector"]?.ToString()) ? "coordinates" : "auto";
            props["allowCoordinateFallback"] = true;
        }
        // A pasted value recovers exactly the target that was focused; it does not retain its original coordinate fallback.
        if (data["source"]?.ToString() == "composed") props["allowCoordinateFallback"] = false;
        // Screenshot and preview evidence are kept only for non-sensitive steps.
        if (!sensitive)
        {
            if (recording["screenshot_path"] is not null) props["screenshotPath"] = recording["screenshot_path"]!.DeepClone();
            if (recording["preview_evidence"] is not null) props["previewEvidence"] = recording["preview_evidence"]!.DeepClone();
        }
        else
        {
            // A sensitive step keeps no text, keys, element info or selector, and is disabled.
            // Coordinates, the window title and the click type stay.
            props["sensitive"] = true;
            props["text"] = "";
            props.Remove("keys"); props.Remove("key"); props.Remove("elementInfo"); props.Remove("selectorParts"); props.Remove("selector");
            activity["isDisabled"] = true;
        }
        return activity;
    }

    /// <summary>
    /// Each entry is prefixed with local time as HH:mm:ss and two spaces. Beyond 500 entries the
    /// oldest are removed. The main list and every detached view scroll to the newest entry.
    /// </summary>
    private void Log(string text, string? activityId = null) { _logEntries.Add(new(DateTime.Now.ToString("HH:mm:ss") + "  " + text, activityId)); while (_logEntries.Count > 500) _logEntries.RemoveAt(0); _logs.ScrollIntoView(_logEntries[^1]); foreach (var view in _detachedLogViews) view.ScrollIntoView(_logEntries[^1]); }
    /// <summary>
    /// Edit controls and the name box are enabled only when no run, recording or project removal is
    /// in progress.
    /// </summary>
    private void UpdateBusy() { foreach (var button in _editControls) button.IsEnabled = !_busy && !_recording && !_projectRemovalPending; if (_name is not null) _name.IsEnabled = !_busy && !_recording && !_projectRemovalPending; }
    /// <summary>
    /// Ignored while busy or recording. The parsed file is opened as the copy returned by
    /// WorkspaceStore.DuplicateProject, not as the parsed object.
    /// </summary>
    private async Task ImportAsync() { if (_busy || _recording) return; var dialog = new OpenFileDialog { Filter = "Station workflow|*.station.json;*.json" }; if (dialog.ShowDialog(this) != true) return; var parsed = WorkspaceStore.Parse(await File.ReadAllTextAsync(dialog.FileName)); var copy = WorkspaceStore.DuplicateProject(parsed, parsed["name"]?.ToString()); await OpenProjectAsync(copy, null, false, false); }
    /// <summary>
    /// Writes WorkspaceStore.PublicSnapshot of the document through an atomic save. The suggested
    /// file name is the project name plus ".station.json".
    /// </summary>
    private async Task ExportAsync(JsonObject document) { var dialog = new SaveFileDialog { Filter = "Station workflow|*.station.json", FileName = document["name"]?.ToString() + ".station.json" }; if (dialog.ShowDialog(this) == true) await WorkspaceStore.SaveAtomicAsync(dialog.FileName, WorkspaceStore.PublicSnapshot(document)); }

    private void Views()
    {
        var menu = new ContextMenu();
        foreach (var (label, key, tip) in new[]
        {
            ("Regular", "regular", "Control blocks expanded; ordinary activities collapsed"),
            ("Max", "max", "All activity details and branches expanded"),
            ("Compact", "compact", "All activities collapsed"),
            ("Ultra compact", "ultra", "Compact text tree")
        })
        {
            var item = new MenuItem { Header = label, ToolTip = tip };
            // Choosing a preset clears per-activity expansion overrides, so the preset applies to
            // every activity.
            item.Click += (_, _) => { _view = key; _activityExpansion.Clear(); RenderWorkflow(); };
            menu.Items.Add(item);
        }
        menu.PlacementTarget = _viewButton; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true;
    }
    /// <summary>
    /// Opens the variables panel and moves home or bridge mode to pro mode before rendering.
    /// </summary>
    private void Variables() { _variablesExpanded = true; if (_mode is "home" or "bridge") _mode = "pro"; Render(); }
    /// <summary>
    /// Switches to the dark theme when the current one is light, and to the light theme otherwise,
    /// then saves the preference.
    /// </summary>
    private void ToggleTheme() { ApplyTheme(NativeDesign.GetTheme(_themeKey).Light ? _darkTheme : _lightTheme); Guard(SaveUiPreferencesAsync); }
    private void DetachLogs() => OpenLogWindow();
    /// <summary>
    /// The first close is cancelled while the draft is saved and the runtime disposed. _closed is
    /// then set and Close is called again, which passes straight through. Closes during saving or
    /// project removal stay cancelled. On failure the window is re-enabled so closing can be
    /// retried.
    /// </summary>
    private async void CloseAsync(object? sender, CancelEventArgs e) { if (_closed) return; e.Cancel = true; if (_closing || _projectRemovalPending) return; _closing = true; IsEnabled = false; _save.Stop(); try { await _store.SaveDraftAsync(_document); await _runtime.DisposeAsync(); CloseRecordingToolbar(); _closed = true; Close(); } catch (Exception ex) { _closing = false; IsEnabled = true; MessageBox.Show(this, $"Station could not finish saving: {ex.Message}"); } }

    private void ClearExecutionLog()
    {
        _logEntries.Clear();
        // Clearing _logProjectId detaches the emptied log from any project.
        _logProjectId = null;
        _runStatus.Text = "Execution: Idle";
    }

    private void RestoreRecordingWindow()
    {
        // Runs only when a window state was stored before recording and the window is not closing
        // or closed. The stored state is consumed, so a second call does nothing.
        if (_recordingWindowState is not { } previous || _closing || _closed) return;
        _recordingWindowState = null;
        WindowState = previous;
        Show();
        Activate();
    }

    private void ConfigureDiagnostics()
    {
        ConfigureLogView(_logs);
        var menu = new ContextMenu();
        var copy = new MenuItem { Header = "Copy status" };
        copy.Click += (_, _) => System.Windows.Clipboard.SetText(_runStatus.Text);
        menu.Items.Add(copy);
        var expand = new MenuItem { Header = "View full message" };
        expand.Click += (_, _) => OpenLogWindow();
        menu.Items.Add(expand);
        _runStatus.ContextMenu = menu;
        // The tooltip is bound to the status text, so a long status is shown wrapped up to 620
        // pixels wide.
        var tooltip = new ToolTip { MaxWidth = 620, Content = new TextBlock { TextWrapping = TextWrapping.Wrap } };
        ((TextBlock)tooltip.Content).SetBinding(TextBlock.TextProperty, new Binding(nameof(TextBlock.Text)) { Source = _runStatus });
        _runStatus.ToolTip = tooltip;
    }

    private void ConfigureLogView(ListBox view)
    {
        // Every log view shares _logEntries, so the main and detached views always list the same
        // entries.
        view.ItemsSource = _logEntries;
        view.FontFamily = new System.Windows.Media.FontFamily("Arial");
        view.FontSize = 12;
        view.SetResourceReference(Control.BackgroundProperty, "Background");
        view.SetResourceReference(Control.ForegroundProperty, "Text");
        view.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        view.BorderThickness = new Thickness(0);
        System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(view, ScrollBarVisibility.Disabled);
        System.Windows.Controls.ScrollViewer.SetVerticalScrollBarVisibility(view, ScrollBarVisibility.Auto);
        var itemStyle = new System.Windows.Style(typeof(ListBoxItem));
        itemStyle.Setters.Add(new System.Windows.Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        itemStyle.Setters.Add(new System.Windows.Setter(Control.PaddingProperty, new Thickness(2)));
        itemStyle.Setters.Add(new System.Windows.Setter(Control.BorderThicknessProperty, new Thickness(0)));
        itemStyle.Setters.Add(new System.Windows.Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        itemStyle.Setters.Add(new System.Windows.Setter(Control.ForegroundProperty, FindResource("Text")));
        view.ItemContainerStyle = itemStyle;
        // Each entry is a read-only, wrapping, borderless TextBox, so parts of a message can be
        // selected and copied.
        var template = new FrameworkElementFactory(typeof(TextBox));
        template.SetBinding(TextBox.TextProperty, new Binding(nameof(LogEntry.Text)));
        template.SetValue(TextBox.IsReadOnlyProperty, true);
        template.SetValue(TextBox.TextWrappingProperty, TextWrapping.Wrap);
        template.SetValue(TextBox.AcceptsReturnProperty, true);
        template.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        template.SetResourceReference(Control.ForegroundProperty, "Text");
        template.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        template.SetValue(Control.PaddingProperty, new Thickness(4));
        template.SetValue(TextBox.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        template.SetValue(TextBox.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        template.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((sender, args) =>
        {
            // A double click reveals the logged activity only when the entry carries an
            // ActivityId. Other clicks pass through unhandled.
            if (args.ClickCount != 2 || sender is not TextBox { DataContext: LogEntry { ActivityId: { } activityId } }) return;
            args.Handled = true;
            Guard(() => RevealLoggedActivityAsync(activityId));
        }));
        // The per-entry context menu is built when the TextBox loads. "Copy selected text" falls
        // back to the whole message when nothing is selected.
        template.AddHandler(LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            var text = (TextBox)sender;
            var menu = new ContextMenu();
            var copySelection = new MenuItem { Header = "Copy selected text" };
            copySelection.Click += (_, _) => System.Windows.Clipboard.SetText(string.IsNullOrEmpty(text.SelectedText) ? text.Text : text.SelectedText);
            menu.Items.Add(copySelection);
            var copyMessage = new MenuItem { Header = "Copy message" };
            copyMessage.Click += (_, _) => System.Windows.Clipboard.SetText(text.Text);
            menu.Items.Add(copyMessage);
            var copyAll = new MenuItem { Header = "Copy all logs" };
            // Joins every current entry with newlines at the moment of the click.
            copyAll.Click += (_, _) => System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, _logEntries));
            menu.Items.Add(copyAll);
            text.ContextMenu = menu;
        }));
        view.ItemTemplate = new DataTemplate { VisualTree = template };
        // The list itself also gets a "Copy all logs" menu.
        var viewMenu = new ContextMenu();
        var copyAllLogs = new MenuItem { Header = "Copy all logs" };
        copyAllLogs.Click += (_, _) => System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, _logEntries));
        viewMenu.Items.Add(copyAllLogs);
        view.ContextMenu = viewMenu;
    }
}
