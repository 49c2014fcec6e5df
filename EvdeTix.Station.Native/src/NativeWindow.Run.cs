using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    private Task RunAsync() => RunAsync(false, _document);
    private Task PauseAsync() => _runtime.SendAsync("run.control.pause", new { });
    private Task StopAsync() => _runtime.SendAsync("run.control.stop", new { });
    /// <summary>Pauses a running workflow, or lets a paused one go on; a waiting prompt needs its answer.</summary>
    private void PauseToggle() => Guard(() => _pause is null ? PauseAsync() : _pause.Dialog is null ? ContinueAsync(false) : Task.CompletedTask);

    /// <summary>Sends the edits made while paused; with step the run pauses again after one activity.</summary>
    private async Task ContinueAsync(bool step)
    {
        if (_pause is not { } pause) return;
        // A copy is sent because ResumeRunView clears _changes once the send completes.
        await _runtime.SendAsync("run.control.continue", new { pauseId = pause.PauseId, changes = new Dictionary<string, string>(_changes), step });
        // Reached only when the send succeeds; if it throws, the pause and the pending edits stay
        // in place.
        ResumeRunView();
    }

    private async Task SubmitDialogAsync(string value)
    {
        if (_pause is not { } pause) return;
        await _runtime.SendAsync("run.waiting.submit", new { pauseId = pause.PauseId, value });
        ResumeRunView();
    }

    private void ResumeRunView()
    {
        // Cleared before Render so the execution panel is no longer built from the old pause.
        _pause = null;
        _changes.Clear();
        MinimizeRunWindow();
        Render();
    }

    private async Task SaveRunCompletionAsync(string runId, bool success)
    {
        await _runHistory.CompleteAsync(runId, success);
        // The completion can arrive after the window has closed; the screen is redrawn only on
        // home.
        if (_mode == "home" && !_closed) Render();
    }

    /// <summary>Enabled secure variables without a value: saved files never keep secrets, so they are asked for each run.</summary>
    private static string[] MissingSecureRunInputs(JsonObject document) =>
        ((document["variables"] as JsonArray)?.OfType<JsonObject>() ?? [])
            .Where(v => v["isDisabled"]?.GetValue<bool>() != true && (v["isSecure"]?.GetValue<bool>() == true || v["type"]?.ToString() == "credential") && string.IsNullOrEmpty(v["value"]?.ToString()))
            .Select(v => v["name"]?.ToString() ?? "").ToArray();

    /// <summary>Asks for the missing secure inputs; they go into the run copy only. False when cancelled.</summary>
    private bool PrepareRunInputs(JsonObject execution)
    {
        // For example a variable with isSecure true and an empty value is asked for, while a
        // disabled credential is not; a nameless one is listed under an empty name.
        var missing = MissingSecureRunInputs(execution);
        if (missing.Length == 0) return true;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Label("Secure run inputs", 18));
        panel.Children.Add(Label("These values are used for this run only and are not saved.", 12, true));
        var boxes = new Dictionary<string, PasswordBox>();
        foreach (var name in missing)
        {
            panel.Children.Add(Label(name, 12, true));
            var box = new PasswordBox { MaxLength = 65536, Margin = new Thickness(0, 0, 0, 10) };
            AutomationProperties.SetName(box, name);
            boxes[name] = box;
            panel.Children.Add(box);
        }
        var dialog = new Window { Owner = this, Title = "Run inputs", Width = 400, SizeToContent = SizeToContent.Height, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterOwner, Style = (Style)FindResource(typeof(Window)) };
        // Setting DialogResult on a window shown with ShowDialog closes it.
        panel.Children.Add(Row(Action("Run", () => dialog.DialogResult = true, true, false), Action("Cancel", () => dialog.DialogResult = false, false, false)));
        // Closing the window from its title bar leaves the result false, which counts as a cancel.
        if (dialog.ShowDialog() != true) return false;
        // The cast holds here: a non-empty missing list means variables is an array.
        foreach (var variable in ((JsonArray)execution["variables"]!).OfType<JsonObject>())
            if (boxes.TryGetValue(variable["name"]?.ToString() ?? "", out var box)) variable["value"] = box.Password;
        return true;
    }

    private async Task StartRuntimeAsync()
    {
        Status("Starting automation worker…");
        await _runtime.StartAsync(_runtimePath);
        Status("Automation worker ready");
        Render();
    }

    /// <summary>While paused: the variables to edit with Continue and Step, or the prompt the workflow waits on.</summary>
    private UIElement BuildExecutionPanel()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        if (_pause is not { } pause) return panel;
        if (pause.Dialog is { } dialog)
        {
            RenderRunDialog(pause, dialog, panel);
            return panel;
        }
        panel.Children.Add(PanelHeading("Pause", "Paused", "Change variable values, then continue the run or execute one activity."));
        foreach (var (name, value) in pause.Variables)
        {
            panel.Children.Add(Label(name, 12, true));
            // Prefers the unsent edit, so a re-render while paused keeps what was typed.
            var box = new TextBox { Text = _changes.TryGetValue(name, out var changed) ? changed : value, MaxLength = 65536, Margin = new Thickness(0, 0, 0, 8) };
            AutomationProperties.SetName(box, name);
            // Any edited name is sent with Continue, even when it ends up equal to the original
            // value.
            box.TextChanged += (_, _) => _changes[name] = box.Text;
            panel.Children.Add(box);
        }
        if (pause.OmittedVariables > 0) panel.Children.Add(Label($"{pause.OmittedVariables} protected or large variables are not shown.", 12, true));
        panel.Children.Add(Row(AsyncAction("Continue", () => ContinueAsync(false), true, false), AsyncAction("Step", () => ContinueAsync(true), false, false), AsyncAction("Stop run", StopAsync, false, false)));
        return panel;
    }

    private UIElement BuildRunHistory()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 28, 0, 0) };
        panel.Children.Add(PanelHeading("Timer", "Recent runs", "The latest runs on this computer, newest first. Repeat runs the workflow as it was then."));
        var runs = _runHistory.Recent(10);
        if (runs.Count == 0) panel.Children.Add(Label("No runs yet.", 12, true));
        foreach (var run in runs)
        {
            var row = new DockPanel();
            // Repeat and Open in Bridge use the stored snapshot, not the open document.
            var actions = Row(AsyncAction("Repeat", () => RunAsync(false, run.Workflow), false, true), AsyncAction("Open in Bridge", () => OpenInBridgeAsync(run.Workflow), false, true));
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            // A run with no success flag reads Running until it has an end time, then Stopped.
            var result = run.Success switch { true => "Completed", false => "Failed", _ => run.EndedAt is null ? "Running" : "Stopped" };
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = run.Name, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(Label($"{run.StartedAt.ToLocalTime():g} · {run.Source} · {result}", 11, true));
            row.Children.Add(text);
            var card = Card(row, new Thickness(0, 0, 0, 6));
            card.Padding = new Thickness(12, 5, 12, 5);
            panel.Children.Add(card);
        }
        return panel;
    }

    /// <summary>The snapshot opens as an unsaved copy, so it never overwrites the project it came from.</summary>
    private async Task OpenInBridgeAsync(JsonObject snapshot)
    {
        if (_busy || _recording) return;
        await PreserveProjectAsync();
        // Cloned so edits in the editor leave the history snapshot as it was; without projectId,
        // SavePath falls back to draft.station.json.
        var copy = (JsonObject)snapshot.DeepClone();
        copy.Remove("projectId");
        ResetProjectEditor(copy, "bridge");
    }

    /// <summary>The workflow beside the Bridge panel: input, its variable, the output names and the last result.</summary>
    private void RenderBridge()
    {
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        // _workflow is reused across renders and a WPF element can have only one parent, so it is
        // detached first.
        Detach(_workflow);
        layout.Children.Add(new ScrollViewer { Content = _workflow, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(PanelHeading("Braces", "Bridge", "Run this workflow with an input value and read back the variables it produces."));
        panel.Children.Add(Label("Input", 12, true));
        var input = new TextBox { Text = _bridgeInput, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
        AutomationProperties.SetName(input, "Bridge input");
        input.TextChanged += (_, _) => _bridgeInput = input.Text;
        panel.Children.Add(input);
        var json = new CheckBox { Content = "Input is JSON", IsChecked = _bridgeIsJson, Margin = new Thickness(0, 6, 0, 10) };
        json.Click += (_, _) => _bridgeIsJson = json.IsChecked == true;
        panel.Children.Add(json);
        panel.Children.Add(Label("Input variable", 12, true));
        var variable = new TextBox { Text = _bridgeVariable, Margin = new Thickness(0, 0, 0, 10) };
        AutomationProperties.SetName(variable, "Input variable");
        variable.TextChanged += (_, _) => _bridgeVariable = variable.Text;
        panel.Children.Add(variable);
        panel.Children.Add(Label("Output variables (comma separated)", 12, true));
        var outputs = new TextBox { Text = _bridgeOutputNames, Margin = new Thickness(0, 0, 0, 10) };
        AutomationProperties.SetName(outputs, "Output variables");
        outputs.TextChanged += (_, _) => _bridgeOutputNames = outputs.Text;
        panel.Children.Add(outputs);
        panel.Children.Add(_busy ? Row(AsyncAction("Stop", StopAsync, false, false)) : Row(AsyncAction("Run", RunAsync, true, true)));
        if (_pause is not null) panel.Children.Add(BuildExecutionPanel());
        panel.Children.Add(_watch);
        panel.Children.Add(Label("Last result", 12, true));
        panel.Children.Add(new TextBox { Text = _bridgeResult ?? "", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas") });
        _logs.Height = 180;
        panel.Children.Add(_logs);
        var side = new Border { BorderThickness = new Thickness(1, 0, 0, 0), Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        side.SetResourceReference(Border.BorderBrushProperty, "Border");
        Grid.SetColumn(side, 1);
        layout.Children.Add(side);
        _body.Content = layout;
        RenderWorkflow();
    }

    private static ScheduleStrings ScheduleText(string language) =>
        new("Enter a valid date, a time such as 09:30 and an interval of at least 1 minute.", "Choose a time in the future.");

    private async Task StartRecordingAfterAsync(JsonArray scope, JsonObject? after)
    {
        if (_busy || _recording || _recordingTransition) return;
        if (!_runtime.IsReady) throw new InvalidOperationException("The automation worker is unavailable. Check Execution & logs, then reopen Station.");
        // The insertion point and flags are set before Render so the view draws in recording
        // state.
        _recordingCursor = new RecordingInsertion(scope, after);
        _recording = _recordingTransition = true;
        _recordingPaused = false;
        _lastRecordedTimestamp = null;
        var toolbar = PrepareRecordingToolbar();
        // Saved before minimizing so the previous state can be put back when recording ends or the
        // start fails.
        _recordingWindowState = WindowState;
        Render();
        WindowState = WindowState.Minimized;
        try { await _runtime.SendAsync("start_recording", new { toolbarHandle = toolbar }); }
        catch
        {
            // A failed start undoes the flags, closes the toolbar and restores the window, then
            // rethrows for the caller.
            _recording = _recordingTransition = false;
            _recordingCursor = null;
            CloseRecordingToolbar();
            RestoreRecordingWindow();
            Render();
            throw;
        }
    }

    /// <summary>The worker's hotkey ends a recording, or starts one after the selected step.</summary>
    private Task ToggleRecordingAsync() => _recording
        ? StopRecordingAsync(false)
        : StartRecordingAfterAsync(CurrentScope(), _selectedParent == CurrentScope() && _selectedIds.Count == 1 ? _selected : null);

    /// <summary>The worker answers with indicate_result, which Receive applies to the activity.</summary>
    private async Task ChooseTargetAsync(JsonObject activity)
    {
        if (_busy || _recording || _indicating) return;
        if (!_runtime.IsReady) throw new InvalidOperationException("The automation worker is unavailable. Check Execution & logs, then reopen Station.");
        // Set here and reset here only when the send fails; otherwise it stays set after this
        // method returns.
        _indicating = true;
        // Minimized so the user can point at another window; the payload also asks the worker to
        // hide Station.
        WindowState = WindowState.Minimized;
        try { await _runtime.SendAsync("webapp_indicate_element", new IndicateElementPayload(activity["id"]!.ToString(), HideRpaStationOnIndicate: true)); }
        catch { _indicating = false; WindowState = WindowState.Normal; throw; }
    }

    private async Task ShowTargetAsync(JsonObject activity)
    {
        var result = await RequestHighlight(CreateHighlightRequest((JsonObject)activity["properties"]!, TargetKind(activity), null, activity["type"]?.ToString() == "click"), false);
        Status(DescribeHighlight(result));
        Log(DescribeHighlight(result), activity["id"]?.ToString());
    }

    private void ApplyChosenTarget(JsonObject activity, JsonElement picked) =>
        ApplyTarget((JsonObject)activity["properties"]!, JsonNode.Parse(picked.GetRawText()) as JsonObject);

    /// <summary>
    /// Takes over the picked point, selector, window and captured element details, as a recorded
    /// step stores them. A start or end capture fills only that point.
    /// </summary>
    private static void ApplyTarget(JsonObject properties, JsonObject? picked)
    {
        if (picked is null) return;
        // Example: captureField "start" writes startX, startY and, when present,
        // startScreenshotPath, and leaves every other key alone.
        if (picked["captureField"]?.ToString() is "start" or "end" && picked["captureField"]!.ToString() is var point)
        {
            properties[point + "X"] = picked["x"]?.DeepClone();
            properties[point + "Y"] = picked["y"]?.DeepClone();
            if (picked["screenshotPath"] is { } shot) properties[point + "ScreenshotPath"] = shot.DeepClone();
            return;
        }
        // Only keys present in the pick are written; absent ones keep their earlier values.
        foreach (var key in new[] { "x", "y", "selector", "selectorEngine", "windowTitle", "elementInfo", "screenshotPath", "previewEvidence" })
            if (picked[key] is { } value) properties[key] = value.DeepClone();
        if (picked["elementInfo"]?["selector_parts"] is { } parts) properties["selectorParts"] = parts.DeepClone();
        // Set after every full pick, whatever the property held before.
        properties["allowCoordinateFallback"] = true;
    }

    /// <summary>Fails the highlight or pick the selector editor still waits on.</summary>
    private void FailPendingSelectorRequests(string message)
    {
        // TrySetException does nothing for a request already completed, so a second call has no
        // effect.
        _selectorHighlight?.Result.TrySetException(new OperationCanceledException(message));
        _selectorIndication?.Result.TrySetException(new OperationCanceledException(message));
    }

    private async Task WithDialogBusy(Func<Task> action)
    {
        // Application-wide wait cursor; the finally block resets it even when the action throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try { await Guard(action); }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// "act-once" with "elementAtCursor" picks one target: the user hovers over it and presses
    /// Space. Returns the worker's indicate_result.
    /// </summary>
    private async Task<JsonObject?> ExecuteSelectorCommand(string command, string mode)
    {
        // For example "selector-indication:act-once:" followed by the 32 hex digits of a new GUID.
        var id = SelectorIndicationPrefix + command + ":" + Guid.NewGuid().ToString("N");
        // Completing the source from the message handler then does not run the waiting code inline
        // on that thread.
        var result = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _selectorIndication = (id, result);
        _indicating = true;
        try
        {
            // One 40-second budget covers both the send and the wait for the pick.
            using var expiry = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            await _runtime.SendAsync("webapp_indicate_element", new IndicateElementPayload(id, mode == "elementAtCursor", true), expiry.Token);
            var picked = await result.Task.WaitAsync(expiry.Token);
            // A reply carrying an error property becomes an exception with the worker's message.
            if (picked.TryGetProperty("error", out var error)) throw new InvalidOperationException(error.GetString());
            return JsonNode.Parse(picked.GetRawText()) as JsonObject;
        }
        finally { _indicating = false; _selectorIndication = null; }
    }

    /// <summary>Runs the activity alone with the project's variables; its properties come back when it succeeded.</summary>
    private async Task<ActivityTestResult?> ExecuteActivityForTest(JsonObject activity, Window owner)
    {
        var test = WorkspaceStore.Empty("Test · " + activity["name"]);
        // The test workflow holds clones of the project's variables and of this one activity, so
        // no node is shared with the open document.
        test["variables"] = _document["variables"]!.DeepClone();
        test["activities"] = new JsonArray(activity.DeepClone());
        // Opacity 0 hides the owner dialog without closing it; the finally block shows and
        // activates it again.
        owner.Opacity = 0;
        try
        {
            // The run is awaited, then _busy is polled every 250 ms until it ends.
            await RunAsync(false, test);
            while (_busy) await Task.Delay(250);
        }
        finally { owner.Opacity = 1; owner.Activate(); }
        // Success is read from the exact status text; the result is a copy of the activity's own
        // properties.
        return _runStatus.Text == "Execution: Completed" ? new ActivityTestResult((JsonObject)activity["properties"]!.DeepClone()) : null;
    }

    /// <summary>A fresh target is highlighted exactly as captured, without selector healing.</summary>
    private async Task<HighlightResultPayload> RequestHighlight(HighlightElementPayload request, bool targetReselected)
    {
        var requestId = Guid.NewGuid().ToString("N");
        var completion = new TaskCompletionSource<HighlightResultPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        _selectorHighlight = (requestId, completion);
        try
        {
            // The 8-second timeout covers both the send and the wait for the result.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await _runtime.SendAsync("webapp_highlight_element", request with { RequestId = requestId, SelectorHealing = !targetReselected }, timeout.Token);
            return await completion.Task.WaitAsync(timeout.Token);
        }
        finally { _selectorHighlight = null; }
    }

    private UIElement SelectorAttributesCard(JsonObject draft, string? type, List<Action<JsonObject>> editors, Action highlight, Action test, Action chooseAgain)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("Target", 14));
        panel.Children.Add(Label(FirstTargetText(draft, "selector", "targetSelector", "desktopSelector", "windowTitle") ?? "No target selected", 12, true));
        panel.Children.Add(Label("Targeting method", 12, true));
        var engines = ActivityCatalog.Options(type, "selectorEngine");
        var current = draft["selectorEngine"]?.ToString();
        // An engine not among the type's options shows as "auto", and the editor below then writes
        // "auto" on save.
        var engine = new ComboBox { ItemsSource = engines, SelectedItem = engines.Contains(current) ? current : "auto", Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(engine, "Targeting method");
        // Writes only when the choice differs from the stored value, so an untouched box adds no
        // key.
        editors.Add(result => { if (engine.SelectedItem as string != current) result["selectorEngine"] = engine.SelectedItem as string; });
        panel.Children.Add(engine);
        panel.Children.Add(Row(Action("Highlight", highlight, false, false), Action("Test", test, false, false), Action("Choose again", chooseAgain, false, false)));
        return Card(panel);
    }

    /// <summary>
    /// A text editor for one selector key; objects and arrays are edited as JSON. An untouched box
    /// writes nothing, a cleared one removes the key.
    /// </summary>
    private Action<JsonObject> SelectorField(Panel panel, JsonObject draft, string key, string? label)
    {
        // Only objects and arrays are edited as JSON text; numbers and booleans become plain
        // strings once changed.
        var json = draft[key] is JsonObject or JsonArray;
        var original = json ? draft[key]!.ToJsonString() : draft[key]?.ToString() ?? "";
        panel.Children.Add(Label(label ?? key, 12, true));
        var box = new TextBox { Text = original, AcceptsReturn = json, TextWrapping = TextWrapping.Wrap, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 10) };
        AutomationProperties.SetName(box, label ?? key);
        panel.Children.Add(box);
        return result =>
        {
            if (box.Text == original) return;
            if (string.IsNullOrWhiteSpace(box.Text)) result.Remove(key);
            else if (json)
            {
                // A parse failure surfaces as an ArgumentException naming the field.
                try { result[key] = JsonNode.Parse(box.Text); }
                catch (JsonException) { throw new ArgumentException((label ?? key) + " must contain valid JSON."); }
            }
            else result[key] = box.Text;
        };
    }
}
