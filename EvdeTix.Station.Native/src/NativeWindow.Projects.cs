/*
 * Builds the editor's controls for adding activities and editing text-entry steps, and manages
 * switching, removing and recording projects. Adding controls append new steps to the activity
 * array they were built for, then select it and redraw. Before any project switch,
 * PreserveProjectAsync saves the current document; ResetProjectEditor then installs the new one
 * and clears all selection, grouping and undo state. For recording, PrepareRecordingToolbar
 * creates a separate topmost window, and pause and stop requests go to _runtime.
 * ApplyRecordingPause and FinishRecordingAsync then update that toolbar and the editor. The shared
 * _busy, _recording and _recordingTransition flags make most actions do nothing while a run or
 * recording is active.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using EvdeTix.Desktop.Contracts;
using WinMessageBox = System.Windows.MessageBox;
using Image = System.Windows.Controls.Image;
using Window = System.Windows.Window;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// Builds a wrapping row of quick-add buttons for one activity list, scope, which need not be
    /// the document root; advanced adds the full-catalog button.
    /// </summary>
    private UIElement BuildQuickActions(JsonArray scope, bool advanced)
    {
        // Everyday activities are visible without a menu; less common key and input choices are grouped.
        WrapPanel row = new();
        row.Children.Add(Action("＋ Click", () => AddActivity("click")));
        row.Children.Add(Action("＋ Type", () => AddActivity("type")));
        row.Children.Add(Action("＋ Wait", () => AddActivity("delay")));
        // The action passed in does nothing; the Click handler attached below only opens the key
        // menu, which is anchored under this button.
        Button sendKey = Action("＋ Send key ▾", () => { });
        AutomationProperties.SetName(sendKey, "Send key");
        ContextMenu sendKeys = new() { PlacementTarget = sendKey, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Each pair maps a menu label to the key string stored on the hotkey step, e.g. "Shift +
        // Tab" stores "shift+tab" and names the step "Send key: Shift + Tab".
        foreach ((string label, string keys) in new[] { ("Enter", "enter"), ("Tab", "tab"), ("Shift + Tab", "shift+tab"), ("Escape", "escape"), ("Page Down", "pagedown"), ("Page Up", "pageup"), ("Home", "home"), ("End", "end"), ("Up", "up"), ("Down", "down"), ("Left", "left"), ("Right", "right"), ("Space", "space"), ("Backspace", "backspace"), ("Delete", "delete"), ("Ctrl + A", "ctrl+a"), ("Ctrl + S", "ctrl+s") })
        {
            MenuItem item = new() { Header = label };
            MarkHelp(item, label, "Add a key step that sends " + label + " to the active target.");
            item.Click += (_, _) =>
            {
                // Checked at click time because the menu outlives the moment it was built, and
                // busy or recording state can change later.
                if (_busy || _recording) return;
                JsonObject step = ActivityCatalog.Create("hotkey");
                step["name"] = "Send key: " + label;
                step["properties"]!["keys"] = keys;
                // While a visual group is focused, the new step joins it by carrying that group's
                // id.
                if (_focusedGroupId is not null) step["visualGroupId"] = _focusedGroupId;
                // The step goes to the end of scope, is selected, marks the document changed, and
                // both panes are redrawn so the new selection shows.
                scope.Add(step);
                SelectActivity(step, scope);
                Changed();
                RenderWorkflow();
                RenderProperties();
            };
            sendKeys.Items.Add(item);
        }
        sendKey.Click += (_, _) => sendKeys.IsOpen = true;
        row.Children.Add(sendKey);
        // Passes the selected step as the insertion point only when exactly one step is selected
        // and its parent is this same scope; otherwise null, so recording appends.
        Button recordThrough = AsyncAction("＋ Record", () => StartRecordingAfterAsync(scope, _selectedParent == scope && _selectedIds.Count == 1 ? _selected : null));
        recordThrough.ToolTip = "Record after the selected step, or append when no single step is selected.";
        row.Children.Add(recordThrough);
        if (advanced)
        {
            // The Click handler is attached after creation because it needs the button itself as
            // the popup anchor, which a lambda in its own initializer could not reference.
            Button all = IconAction("Plus", null, () => { });
            AutomationProperties.SetName(all, "All activities");
            MarkHelp(all, "All activities", "Open the searchable catalog. Favorites also stay in their original categories.");
            all.Click += (_, _) => OpenActivityPicker(all);
            row.Children.Add(all);
        }
        return row;
    }

    /// <summary>
    /// Opens a searchable popup over the whole catalog; picking an activity adds it and closes the
    /// popup.
    /// </summary>
    private void OpenActivityPicker(Button anchor)
    {
        StackPanel panel = new() { Width = 320 };
        panel.Children.Add(Label("All activities", 16, false));
        TextBox search = MarkHelp(new TextBox { Tag = "Search activities", Margin = new Thickness(0, 0, 0, 8), Height = 32 }, "Search activities", "Find an activity by name, category or description.");
        StackPanel results = new();
        panel.Children.Add(search);
        // The list height follows the window: ActualHeight minus 190, clamped to 105..390, so a
        // 500-pixel window gives 310 and a 250-pixel window gives 105.
        panel.Children.Add(new ScrollViewer { Content = results, MaxHeight = Math.Clamp(ActualHeight - 190, 105, 390), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        System.Windows.Controls.Primitives.Popup popup = CreatePopup(anchor, panel);
        search.TextChanged += (_, _) => populate();
        // Rebuilds on every keystroke with all groups expanded; the refresh after a favorite
        // toggle redraws the whole window.
        void populate() => PopulateActivityPicker(results, search.Text, type => { AddActivity(type); popup.IsOpen = false; }, true, () => Render());
        // Focus moves to the search box once the popup opens, so typing filters at once.
        popup.Opened += (_, _) => search.Focus();
        populate();
        popup.IsOpen = true;
    }

    /// <summary>
    /// Rebuilds list from scratch using the catalog groups for the current favorites and query. add
    /// receives the chosen activity type, and refresh runs after a favorite toggle.
    /// </summary>
    private void PopulateActivityPicker(StackPanel list, string query, Action<string> add, bool expandAll, Action refresh)
    {
        list.Children.Clear();
        foreach ((string category, JsonObject[] activities) in ActivityCatalog.PickerGroups(_favorites, query))
        {
            StackPanel body = new();
            foreach (JsonObject activity in activities)
            {
                string type = activity["type"]!.ToString();
                string activityName = activity["name"]!.ToString();
                DockPanel row = new();
                Button favorite = IconAction("Star", null, () => Guard(async () =>
                {
                    // Add fails when the type is already a favorite, and then it is removed, so
                    // one click toggles membership.
                    if (!_favorites.Add(type)) _favorites.Remove(type);
                    // The whole favorites collection is serialized and written to favorites.json
                    // in the profile folder through an atomic save.
                    await WorkspaceStore.SaveAtomicAsync(Path.Combine(_store.Profile, "favorites.json"), JsonSerializer.SerializeToNode(_favorites));
                    refresh();
                    // Keeps the sidebar in sync when toggled from the popup, without refreshing it
                    // twice when the sidebar itself supplied refresh.
                    if (!ReferenceEquals(refresh, _refreshActivitySidebar)) _refreshActivitySidebar?.Invoke();
                }), false, false);
                favorite.IsEnabled = !_busy && !_recording;
                favorite.Width = 22;
                favorite.Height = 26;
                favorite.Margin = new Thickness(0);
                // Favorites show a fully opaque star; others are dimmed to 0.35.
                favorite.Opacity = _favorites.Contains(type) ? 1 : .35;
                MarkHelp(favorite, "Favorite " + activityName, "Show or hide this activity in Favorites. It always stays in its category.");
                DockPanel.SetDock(favorite, Dock.Right);
                row.Children.Add(favorite);
                Button addButton = Action(activityName, () => add(type), false, false);
                addButton.IsEnabled = !_busy && !_recording;
                // The activity's color string is parsed into a brush that tints its icon.
                SolidColorBrush color = new((Color)ColorConverter.ConvertFromString(activity["color"]!.ToString()));
                addButton.Height = 26;
                addButton.FontSize = 12;
                addButton.Padding = new Thickness(4, 2, 4, 2);
                addButton.BorderThickness = new Thickness(0);
                addButton.HorizontalContentAlignment = HorizontalAlignment.Left;
                addButton.Content = Row(NativeDesign.Icon(activity["icon"]!.ToString(), 15, color),
                    new TextBlock { Text = activityName, FontSize = 12, MaxWidth = expandAll ? 240 : 147, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 0, 0) });
                AutomationProperties.SetName(addButton, activityName);
                MarkActivityHelp(addButton, activity);
                row.Children.Add(addButton);
                body.Children.Add(row);
            }
            Expander expander = new()
            {
                Header = category + " (" + activities.Length + ")",
                FontSize = 11,
                Content = body,
                IsExpanded = expandAll || query.Length > 0 || category == "Favorites" || (activities[0]["categoryOrder"]?.GetValue<int>() ?? 100) < 6
            };
            MarkHelp(expander, category, "Expand or collapse this group of activities.");
            list.Children.Add(expander);
        }
        // An empty result, for example a query that matches nothing, shows a message instead of a
        // blank list.
        if (list.Children.Count == 0) list.Children.Add(Label("No matching activities.", 12, true));
    }

    /// <summary>
    /// Adds the text, variable insertion, entry method and per-character delay editors for a typing
    /// step, writing edits straight into properties.
    /// </summary>
    private void AddTextEntryControls(JsonObject properties, Panel panel)
    {
        bool enabled = !_busy && !_recording;
        panel.Children.Add(Label("Text", 12, true));
        // The initial text falls back from text to value to keys, then to empty, so text saved
        // under any of these keys is shown.
        TextBox input = new() { Text = properties["text"]?.ToString() ?? properties["value"]?.ToString() ?? properties["keys"]?.ToString() ?? "", IsEnabled = enabled, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 46, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetName(input, "Text or variable");
        MarkHelp(input, "Text or variable", "Enter text or insert a {{variable}} token. You can mix both in the same field.");
        // Each edit writes the same string to both text and value.
        input.TextChanged += (_, _) => { properties["text"] = input.Text; properties["value"] = input.Text; Changed(true); };
        panel.Children.Add(input);
        Button variableButton = Action("Insert variable ▾", () => { });
        ContextMenu variables = new() { PlacementTarget = variableButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        variableButton.Click += (_, _) =>
        {
            // The menu is rebuilt on each open, so it lists the document's current variables.
            variables.Items.Clear();
            if (_document["variables"] is JsonArray variableList && variableList.Count > 0)
            {
                foreach (JsonObject variable in variableList.OfType<JsonObject>())
                {
                    string variableName = variable["name"]?.ToString() ?? "";
                    MenuItem item = new() { Header = variableName };
                    item.Click += (_, _) =>
                    {
                        // Inserts " {{name}}" with a leading space at the caret and moves the
                        // caret after it: caret 5 with "domain" inserts 11 characters, leaving the
                        // caret at 16.
                        int start = input.SelectionStart; string inserted = " {{" + variableName + "}}";
                        input.Text = input.Text.Insert(start, inserted); input.SelectionStart = start + inserted.Length;
                    };
                    variables.Items.Add(item);
                }
            }
            else variables.Items.Add(new MenuItem { Header = "No variables created yet", IsEnabled = false });
            variables.IsOpen = true;
        };
        panel.Children.Add(variableButton);
        panel.Children.Add(Label("Mix text and variables, e.g. https://{{domain}}.", 11, true));
        string[] modes = ["Type", "Paste text (no clipboard)", "Traditional paste (Ctrl+V)"];
        string? original = properties["typingMode"]?.ToString();
        // Stored typingMode to index: "type" or "slow" gives 0, "clipboard" gives 2, and anything
        // else, including "bulk" or no value, gives 1.
        ComboBox method = new() { ItemsSource = modes, IsEnabled = enabled, SelectedIndex = original == "type" || original == "slow" ? 0 : original == "clipboard" ? 2 : 1 };
        AutomationProperties.SetName(method, "Text entry method");
        MarkHelp(method, "Text entry method", "Choose paced typing, fast text without the clipboard, or a traditional Ctrl+V paste.");
        panel.Children.Add(Label("Text entry method", 12, true));
        panel.Children.Add(method);
        StackPanel pacing = new() { Margin = new Thickness(0, 6, 0, 8) };
        pacing.Children.Add(Label("Delay between characters (ms)", 12, true));
        // With no stored keyDelay, the field starts at 200 for the "slow" mode and 20 otherwise;
        // the value is kept as raw text.
        TextBox delay = new() { Text = properties["keyDelay"]?.ToString() ?? (original == "slow" ? "200" : "20"), IsEnabled = enabled };
        AutomationProperties.SetName(delay, "Delay between characters (ms)");
        MarkHelp(delay, "Delay between characters", "Set the pause between characters when using Type. New steps start at 20 ms.");
        delay.TextChanged += (_, _) => { properties["keyDelay"] = delay.Text; Changed(true); };
        pacing.Children.Add(delay);
        panel.Children.Add(pacing);
        TextBlock note = Label("", 11, true);
        panel.Children.Add(note);
        method.SelectionChanged += (_, _) =>
        {
            bool paced = method.SelectedIndex == 0;
            // Writes the mode back from the selection, so a stored "slow" becomes "type" once the
            // method is changed.
            properties["typingMode"] = method.SelectedIndex switch { 0 => "type", 1 => "bulk", _ => "clipboard" };
            // Choosing Type with a delay that is not a positive integer resets it, e.g. "" or "0"
            // becomes "20".
            if (paced && (!int.TryParse(delay.Text, out int value) || value < 1)) delay.Text = "20";
            showMethod();
            Changed();
        };
        // Runs once so the pacing box and note match the initial selection before any change.
        showMethod();
        void showMethod()
        {
            bool paced = method.SelectedIndex == 0, noClipboard = method.SelectedIndex == 1;
            pacing.Visibility = paced ? Visibility.Visible : Visibility.Collapsed;
            note.Text = method.SelectedIndex == 1 ? "No-clipboard text entry. It may conflict with password managers or clipboard history." : "";
            note.Visibility = noClipboard ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Saves the open document before it is replaced, first stopping the autosave timer so it does
    /// not fire during the switch.
    /// </summary>
    private async Task PreserveProjectAsync()
    {
        _save.Stop();
        int itemCount = ((_document["activities"] as JsonArray)?.Count ?? 0) + ((_document["variables"] as JsonArray)?.Count ?? 0);
        // A document with no activities, no variables and no projectId is kept only as a draft,
        // not saved as an automation.
        if (itemCount > 0 || _document["projectId"] is not null) await _store.SaveAutomationAsync(_document);
        await _store.SaveDraftAsync(_document);
    }

    /// <summary>Switches the editor to a different project and resets per-project editor state; a run log clears unless the caller preserved it.</summary>
    private void ResetProjectEditor(JsonObject document, string mode, bool keepRunLog = false)
    {
        // The log is cleared first unless the caller asked to keep it, e.g. when reopening from a
        // run.
        if (!keepRunLog) ClearExecutionLog();
        _document = document;
        _selected = null;
        _selectedParent = null;
        _selectedIds.Clear();
        _selectionScope = null;
        _selectionAnchor = null;
        _focusedGroupId = null;
        _groupNavigation.Clear();
        _activityExpansion.Clear();
        _invalidVariableEdits.Clear();
        _undo.Clear();
        _redo.Clear();
        // Undo history restarts from this document's JSON, so the first undo cannot return to
        // another project.
        _historyCurrent = document.ToJsonString();
        _lastRecordedTimestamp = null;
        _variableTable = null;
        _mode = mode;
        RememberEditor(mode);
        Render();
    }

    /// <summary>Switches to a new empty project. Recording begins only after the explicit toolbar action.</summary>
    private async Task NewProjectAsync(bool record)
    {
        if (_busy || _recording) return;
        await PreserveProjectAsync();
        JsonObject document = WorkspaceStore.Empty(WorkspaceStore.NewProjectName(DateTime.Now));
        // A fresh id is assigned before saving, so later preserves still save it as an automation
        // even while it is empty.
        document["projectId"] = Guid.NewGuid().ToString("N");
        await _store.SaveAutomationAsync(document);
        await _store.SaveDraftAsync(document);
        // record only picks the compact "lite" view; other opens use the current editing view.
        ResetProjectEditor(document, record ? "lite" : EditingView);
    }

    private async Task OpenProjectAsync(JsonObject project, string? sourcePath = null, bool record = false, bool keepRunLog = false)
    {
        if (_busy || _recording) return;
        string? currentId = _document["projectId"]?.ToString();
        // Both ids must exist and match; a project without an id is never treated as already open.
        bool same = currentId is not null && currentId == project["projectId"]?.ToString();
        await PreserveProjectAsync();
        // When the project is already open, the editor's copy is the source of truth.
        JsonObject copy = (JsonObject)(same ? _document! : project).DeepClone();
        // An id-less project takes its id from the source file name with two extensions stripped,
        // if that stem parses as a GUID, and stores it in 32-digit "N" form; no path means no id.
        if (copy["projectId"] is null && Guid.TryParse(Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(sourcePath ?? "")), out var guid)) copy["projectId"] = guid.ToString("N");
        await _store.SaveAutomationAsync(copy, sourcePath);
        await _store.SaveDraftAsync(copy);
        ResetProjectEditor(copy, record ? "lite" : EditingView, keepRunLog);
    }

    private async Task DuplicateProjectAsync(JsonObject project)
    {
        if (_busy || _recording) return;
        // The copy is saved as a new automation while the editor stays on the current project;
        // Render refreshes the lists.
        await _store.SaveAutomationAsync(WorkspaceStore.DuplicateProject(project, null));
        Render();
    }

    private async Task ChooseProjectRemovalAsync(JsonObject project, string path)
    {
        // Also ignored while another removal or a run preparation is pending.
        if (_busy || _recording || _projectRemovalPending || _preparingRun) return;
        StackPanel content = new() { Margin = new Thickness(22) };
        content.Children.Add(Label("Remove project from Home?", 20, false));
        content.Children.Add(Label(project["name"]?.ToString() ?? Path.GetFileName(path), 15, false));
        content.Children.Add(Label("Archive moves the project to the archive folder and hides it from this list. Delete permanently removes the project file.", 13, true));
        Window dialog = new() { Owner = this, Title = "Delete or archive project", Width = 440, SizeToContent = SizeToContent.Height, MaxHeight = SystemParameters.WorkArea.Height, ResizeMode = ResizeMode.NoResize, Content = content, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        bool? archive = null;
        Button cancel = Action("Cancel", () => { dialog.DialogResult = false; }, false, false);
        cancel.IsCancel = true;
        content.Children.Add(Row(Action("Move to archive", () => { archive = true; dialog.DialogResult = true; }, true, false), Action("Delete permanently", () => { archive = false; dialog.DialogResult = true; }, false, false), cancel));
        // archive stays null unless one of the two choice buttons was clicked, so Cancel or
        // closing the dialog leaves without changes.
        if (dialog.ShowDialog() is not true || archive is not { } toArchive) return;
        Guid? projectId = Guid.TryParse(project["projectId"]?.ToString(), out Guid id) ? id : null;
        // Ids are compared as parsed GUIDs, so hyphenated and "N" forms of the same id match.
        bool isCurrent = projectId is not null && Guid.TryParse(_document["projectId"]?.ToString(), out Guid open) && open == projectId;
        // The pending flag is set before the await and UpdateBusy is called, so other actions stay
        // off during removal.
        _projectRemovalPending = true;
        UpdateBusy();
        // For the open project, autosave is stopped so no timed save runs while it is being
        // removed.
        if (isCurrent) _save.Stop();
        try
        {
            // The open document is passed only when it is the project being removed.
            await _store.RemoveAutomationAsync(path, projectId, toArchive, isCurrent ? _document : null);
            if (isCurrent)
            {
                // Enter Home; the removed project's run log is cleared with it.
                ResetProjectEditor(WorkspaceStore.Empty("New Workflow"), "home");
            }
            // Schedules can be updated only when the project had a parsable id.
            if (projectId is { } removedId) DisableSchedulesForRemovedProject(removedId, toArchive);
        }
        finally
        {
            // Cleared in finally so a failed removal does not leave the editor blocked.
            _projectRemovalPending = false;
            Render();
        }
    }

    /// <summary>Creates the independent recording controls window and returns its handle.</summary>
    private long PrepareRecordingToolbar()
    {
        _hideToolbarThisSession = !_showRecordingToolbar;
        _recordingNotice = Label("Recording", 13, false);
        _recordingNotice.Margin = new Thickness(0, 0, 10, 0);
        _recordingNotice.VerticalAlignment = VerticalAlignment.Center;
        _recordingPauseButton = AsyncAction("Pause (F5)", ToggleRecordingPauseAsync, false, false);
        _recordingTextButton = AsyncAction("Enter text", () => _runtime.SendAsync("compose_recording_text", new EmptyPayload()), false, false);
        _recordingButtons = Row(_recordingPauseButton,
            _recordingTextButton,
            AsyncAction("Stop (F6)", () => StopRecordingAsync(false), false, false),
            AsyncAction("Stop & Save", () => StopRecordingAsync(true), true, false),
            Action("Hide", HideRecordingToolbar, false, false));
        // The last button in the row is Hide.
        _recordingButtons.Children.OfType<Button>().Last().ToolTip = "Hide for this session. F5 pauses and F6 stops.";
        Border content = Card(Row(_recordingNotice, _recordingButtons), new Thickness());
        content.Padding = new Thickness(10, 6, 4, 6);
        _recordingToolbar = new Window { Title = "Station recording controls", ShowActivated = false, ShowInTaskbar = false, Topmost = true, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, Content = content };
        // EnsureHandle creates the native window before it is shown, so it can be configured and
        // its handle returned right away.
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(_recordingToolbar).EnsureHandle();
        RecordingToolbarWindow.Configure(handle);
        // Removing before adding keeps repeated recordings from attaching the toast handler more
        // than once.
        _recordingToastTimer.Tick -= ClearRecordingToast;
        _recordingToastTimer.Tick += ClearRecordingToast;
        return handle.ToInt64();
    }

    private void ShowRecordingToolbar()
    {
        // Does nothing without a toolbar or while the text composer is open.
        if (_recordingToolbar is not { } toolbar || _textComposerOpen) return;
        toolbar.Show();
        toolbar.UpdateLayout();
        Rect work = SystemParameters.WorkArea;
        // Places the toolbar 16 pixels in from the bottom-right of the work area, never past its
        // left or top edge.
        toolbar.Left = Math.Max(work.Left, work.Right - toolbar.ActualWidth - 16);
        toolbar.Top = Math.Max(work.Top, work.Bottom - toolbar.ActualHeight - 16);
    }

    private void ApplyRecordingPause(bool paused)
    {
        _recordingPaused = paused;
        // Clearing the last timestamp keeps time spent paused from counting toward the next
        // recorded step.
        _lastRecordedTimestamp = null;
        if (_recordingNotice is null || _recordingButtons is null) return;
        _recordingNotice.Text = paused ? "Recording paused" : "Recording resumed";
        // When the user hid the toolbar, the buttons stay collapsed and the window shows only the
        // notice briefly.
        _recordingButtons.Visibility = _hideToolbarThisSession ? Visibility.Collapsed : Visibility.Visible;
        _recordingPauseButton!.Content = paused ? "Resume (F5)" : "Pause (F5)";
        _recordingTextButton!.IsEnabled = !paused;
        ShowRecordingToolbar();
        _recordingToastTimer.Stop();
        // Restarting makes the notice last a full interval from the latest change before
        // ClearRecordingToast reverts it.
        _recordingToastTimer.Start();
    }

    private async Task ToggleRecordingPauseAsync()
    {
        // Requests the opposite of the current paused state; the local flag changes only when
        // ApplyRecordingPause is called.
        if (_recording && !_recordingTransition && !_textComposerOpen)
            await _runtime.SendAsync("set_recording_paused", new ValuePayload<bool>(!_recordingPaused));
    }

    private async Task StopRecordingAsync(bool save)
    {
        if (!_recording || _recordingTransition) return;
        // The transition flag blocks repeated stop or pause requests. On failure it is cleared so
        // stopping can be retried, then the error is rethrown; FinishRecordingAsync clears it
        // otherwise.
        _recordingTransition = true;
        _saveAfterRecording = save;
        try { await _runtime.SendAsync("stop_recording", new EmptyPayload()); }
        catch { _recordingTransition = false; throw; }
    }

    private async Task FinishRecordingAsync(string? warning)
    {
        // The save choice is read and reset before teardown, so the next recording starts without
        // it.
        bool save = _saveAfterRecording;
        _saveAfterRecording = false;
        _recording = _recordingPaused = _recordingTransition = false;
        _recordingCursor = null;
        _lastRecordedTimestamp = null;
        CloseRecordingToolbar();
        RestoreRecordingWindow();
        Render();
        // Any warning is shown before the recording is saved.
        if (warning is not null) WinMessageBox.Show(this, warning, "Station recording");
        if (save)
        {
            await _store.SaveAutomationAsync(_document);
            await _store.SaveDraftAsync(_document);
            Log("Recording saved to Projects.");
        }
    }

    /// <summary>
    /// Hiding lasts for this recording only, because PrepareRecordingToolbar resets the flag next
    /// time.
    /// </summary>
    private void HideRecordingToolbar() { _hideToolbarThisSession = true; _recordingToolbar?.Hide(); }
    private void CloseRecordingToolbar() { _recordingToastTimer.Stop(); _recordingToolbar?.Close(); _recordingToolbar = null; }
    private void ClearRecordingToast(object? sender, EventArgs args)
    {
        _recordingToastTimer.Stop();
        if (_recordingNotice is not null) _recordingNotice.Text = _recordingPaused ? "Paused" : "Recording";
        // After the toast, a toolbar hidden for the session goes back out of view.
        if (_hideToolbarThisSession) _recordingToolbar?.Hide();
    }
}
