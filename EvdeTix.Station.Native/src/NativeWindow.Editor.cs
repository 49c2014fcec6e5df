using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// The history string that the current typing run started from. Text edits are grouped while it
    /// is the same instance as _historyCurrent.
    /// </summary>
    private string? _typedSnapshot;

    /// <summary>
    /// Lite is one workflow column with quick actions; Advanced adds the activity catalog on the
    /// left and the inspector on the right. Both keep the variable dock and the run dock.
    /// </summary>
    private void RenderEditor()
    {
        // Any mode other than "lite", including an unknown one, gets the advanced layout.
        bool advanced = _mode != "lite";
        var layout = new Grid();
        // Advanced columns are 250 | rest | 360; Lite columns are rest | 320.
        if (advanced) layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(advanced ? 360 : 320) });

        if (advanced)
        {
            var sidebar = new DockPanel { Margin = new Thickness(12, 12, 0, 12) };
            var heading = PanelHeading("Plus", "Activities", "Add an activity to the workflow. Star one to keep it in Favorites.");
            var search = MarkHelp(new TextBox { Tag = "Search activities", Height = 30, Margin = new Thickness(0, 6, 0, 8) }, "Search activities", "Find an activity by name, category or description.");
            var list = new StackPanel();
            DockPanel.SetDock(heading, Dock.Top); DockPanel.SetDock(search, Dock.Top);
            sidebar.Children.Add(heading); sidebar.Children.Add(search);
            sidebar.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // The same delegate is kept in the field, so a favourite toggled here refreshes once.
            Action refresh = null!;
            // The variable is declared first so the lambda can pass itself on as the refresh
            // callback.
            refresh = () => PopulateActivityPicker(list, search.Text, type => AddActivity(type), false, refresh);
            _refreshActivitySidebar = refresh;
            search.TextChanged += (_, _) => refresh();
            refresh();
            layout.Children.Add(sidebar);
        }

        var column = new DockPanel();
        var tools = new DockPanel { Margin = new Thickness(16, 10, 16, 0) };
        var views = IconAction("Menu", null, Views, false, false);
        _viewButton = views;
        // The views button is docked right before the quick actions are added, so the quick
        // actions, as the last child, fill what is left.
        DockPanel.SetDock(views, Dock.Right);
        tools.Children.Add(views);
        tools.Children.Add(BuildQuickActions(CurrentScope(), advanced));
        DockPanel.SetDock(tools, Dock.Top);
        column.Children.Add(tools);
        var variables = BuildVariableDock();
        // The variable dock is added before the scroll viewer, so the workflow fills the space
        // between the toolbar and the dock.
        DockPanel.SetDock(variables, Dock.Bottom);
        column.Children.Add(variables);
        // The workflow panel is kept between renders. It has to leave its previous host before
        // joining the new scroll viewer, since a WPF element has only one parent.
        Detach(_workflow);
        column.Children.Add(new ScrollViewer { Content = _workflow, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(column, advanced ? 1 : 0);
        layout.Children.Add(column);

        // While a run is paused its panel takes the inspector's place; Lite shows it above the run dock.
        var top = _pause is not null ? new ScrollViewer { Content = new Border { Padding = new Thickness(12), Child = BuildExecutionPanel() }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            : advanced ? BuildInspector() : null;
        // Rows are the top panel, the splitter and the run dock. With no top panel its row is zero
        // high and the run dock takes the whole height.
        var right = new Grid();
        right.RowDefinitions.Add(new RowDefinition { Height = top is null ? new GridLength(0) : new GridLength(1, GridUnitType.Star) });
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // With a top panel the run dock has a fixed height, 220 until the splitter sets one.
        right.RowDefinitions.Add(new RowDefinition { Height = top is null ? new GridLength(1, GridUnitType.Star) : new GridLength(_runtimeDockHeight ?? 220) });
        if (top is not null) right.Children.Add(top);
        // The splitter is hidden when there is nothing above the run dock to trade space with.
        var splitter = new Thumb { Height = 5, Cursor = Cursors.SizeNS, Visibility = top is null ? Visibility.Collapsed : Visibility.Visible };
        splitter.DragDelta += (_, e) =>
        {
            // Dragging up grows the run dock, which stays between 90 and the window height less 200.
            _runtimeDockHeight = Math.Clamp((_runtimeDockHeight ?? 220) - e.VerticalChange, 90, Math.Max(90, ActualHeight - 200));
            right.RowDefinitions[2].Height = new GridLength(_runtimeDockHeight.Value);
        };
        // Preferences are saved once, at the end of a drag, not on every delta.
        splitter.DragCompleted += (_, _) => Guard(SaveUiPreferencesAsync);
        Grid.SetRow(splitter, 1);
        right.Children.Add(splitter);
        var dock = new DockPanel();
        // This clears any fixed height, so the logs fill what the watch panel leaves.
        _logs.ClearValue(HeightProperty);
        DockPanel.SetDock(_watch, Dock.Top);
        dock.Children.Add(_watch);
        dock.Children.Add(_logs);
        var dockFrame = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = dock };
        dockFrame.SetResourceReference(Border.BorderBrushProperty, "Border");
        Grid.SetRow(dockFrame, 2);
        right.Children.Add(dockFrame);
        var rightFrame = new Border { BorderThickness = new Thickness(1, 0, 0, 0), Child = right };
        rightFrame.SetResourceReference(Border.BorderBrushProperty, "Border");
        Grid.SetColumn(rightFrame, advanced ? 2 : 1);
        layout.Children.Add(rightFrame);

        _body.Content = layout;
        RenderWorkflow();
    }

    /// <summary>The array new steps go to: the open group's array, or the top level.</summary>
    private JsonArray CurrentScope()
    {
        var activities = (JsonArray)_document["activities"]!;
        // If the focused group's scope cannot be found, new steps go to the top level.
        return _focusedGroupId is { } group ? VisualGroups.Scope(_document, activities, group) ?? activities : activities;
    }

    /// <summary>With full, the inspector is refreshed too; a click that already selected leaves it.</summary>
    private void RenderWorkflow(bool full = true)
    {
        _workflow.Children.Clear();
        var scope = CurrentScope();
        IReadOnlyList<JsonObject>? entries = null;
        if (_focusedGroupId is { } groupId)
        {
            _workflow.Children.Add(Row(Action("← Back", BackFromGroup, false, false), Label(Group(groupId)?["name"]?.ToString() ?? "Group", 16)));
            // The scope can hold activities of other groups, so only this group's members are
            // shown.
            entries = scope.OfType<JsonObject>().Where(a => VisualGroups.BelongsTo(_document, a, groupId)).ToArray();
        }
        RenderActivities(scope, _workflow, 0, entries);
        // Inside a group the empty message depends on the group's members, not on the size of the
        // scope.
        if ((entries?.Count ?? scope.Count) == 0) _workflow.Children.Add(Label("No steps yet. Add one above, or press Record and work in the target application.", 13, true));
        if (full) RenderProperties();
    }

    private void RenderProperties()
    {
        _properties.Children.Clear();
        // A multi-selection takes precedence over the single selected activity.
        if (_selectedIds.Count > 1)
        {
            _properties.Children.Add(Label($"{_selectedIds.Count} activities selected", 15));
            var actions = new WrapPanel();
            actions.Children.Add(Action("Group activities (Ctrl+G)", GroupSelection, false, true));
            actions.Children.Add(Action("Combine typed text", CombineTypedText, false, true));
            actions.Children.Add(Action("Delete selected activities", DeleteSelection, false, true));
            _properties.Children.Add(actions);
            return;
        }
        if (_selected is not { } activity)
        {
            _properties.Children.Add(Label("Select an activity to configure its target, inputs and timeouts.", 13, true));
            return;
        }
        var definition = ActivityCatalog.Find(activity["type"]!.ToString());
        _properties.Children.Add(Label(definition?["name"]?.ToString() ?? activity["type"]!.ToString(), 16));
        if (definition?["description"] is { } description) _properties.Children.Add(Label(description.ToString(), 12, true));
        _properties.Children.Add(Label("Name", 12, true));
        var name = MarkHelp(new TextBox { Text = activity["name"]?.ToString() ?? "", IsEnabled = !_busy && !_recording, Margin = new Thickness(0, 0, 0, 10), ToolTip = "Activity display name" }, "Activity display name", "The name shown for this step in the workflow and in run logs.");
        // This is a text edit, so consecutive keystrokes make one undo step.
        name.TextChanged += (_, _) => { activity["name"] = name.Text; Changed(true); };
        _properties.Children.Add(name);
        AddActivityDetails(activity, _properties);
        if (UsesSelectorEditor(activity)) AddSelectorBackup(activity, _properties);
    }

    /// <summary>The editors of one activity: its target, its text and each field the catalog defines.</summary>
    private void AddActivityDetails(JsonObject activity, Panel card)
    {
        var properties = (JsonObject)activity["properties"]!;
        var type = activity["type"]!.ToString();
        if (UsesSelectorEditor(activity))
        {
            AddSelectorEditorRow(activity, card);
            var show = AsyncAction("Show target", () => ShowTargetAsync(activity), false, false);
            show.IsEnabled = !_busy && !_recording;
            card.Children.Add(Row(AsyncAction("Choose target", () => ChooseTargetAsync(activity), false, true), show));
        }
        if (type == "type") AddTextEntryControls(properties, card);
        foreach (var field in (ActivityCatalog.Find(type)?["fields"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var key = field["key"]?.ToString();
            // For typing steps these keys are edited by the text entry controls added above.
            if (key is null || IsSelectorField(activity, key) || (type == "type" && key is "text" or "value" or "keys" or "typingMode" or "keyDelay")) continue;
            AddPropertyEditor(properties, key, field, card);
        }
    }

    /// <summary>
    /// Writes straight into the properties. Text that is not yet a valid number or JSON stays in
    /// the box, marked, and the stored value is left as it was.
    /// </summary>
    private void AddPropertyEditor(JsonObject properties, string key, JsonObject field, Panel panel)
    {
        var title = field["label"]?.ToString() ?? key;
        var kind = field["kind"]?.ToString();
        var enabled = !_busy && !_recording;
        Control control;
        // Options take precedence over the field kind.
        if (field["options"] is JsonArray { Count: > 0 } options)
        {
            var values = options.OfType<JsonObject>().Select(option => option["value"]?.ToString()).ToList();
            // A stored value that is not among the options gives index -1, so nothing is shown
            // selected.
            var combo = new ComboBox { ItemsSource = options.OfType<JsonObject>().Select(option => option["label"]?.ToString() ?? option["value"]?.ToString()).ToArray(), SelectedIndex = values.IndexOf(properties[key]?.ToString()), IsEnabled = enabled };
            combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) { properties[key] = values[combo.SelectedIndex]; Changed(); } };
            control = combo;
        }
        else if (kind == "bool" || properties[key]?.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
        {
            // A stored JSON true prints as "true", so it parses as checked. Anything that does not
            // parse is shown unchecked.
            var check = new CheckBox { Content = title, IsChecked = bool.TryParse(properties[key]?.ToString(), out var on) && on, IsEnabled = enabled };
            // Click fires only on user action, unlike Checked, so building the box writes nothing.
            check.Click += (_, _) => { properties[key] = check.IsChecked == true; Changed(); };
            control = check;
        }
        else
        {
            var json = kind == "json" || properties[key] is JsonObject or JsonArray;
            var number = kind == "number" || properties[key]?.GetValueKind() == JsonValueKind.Number;
            // JSON is shown as compact text. A null value shows as an empty box.
            var box = new TextBox { Text = json ? properties[key]?.ToJsonString() ?? "" : properties[key]?.ToString() ?? "", AcceptsReturn = json || kind == "multiline", TextWrapping = TextWrapping.Wrap, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsEnabled = enabled };
            box.TextChanged += (_, _) =>
            {
                var valid = true;
                // Emptying the box removes the key rather than storing an empty string.
                if (box.Text.Length == 0) properties.Remove(key);
                else if (json) { try { properties[key] = JsonNode.Parse(box.Text); } catch (JsonException) { valid = false; } }
                else if (number) { if (valid = double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)) properties[key] = value == Math.Floor(value) && Math.Abs(value) < int.MaxValue ? JsonValue.Create((int)value) : JsonValue.Create(value); }
                else properties[key] = box.Text;
                // Clearing the local value returns the border to the style's brush.
                if (valid) box.ClearValue(BorderBrushProperty); else box.BorderBrush = Brushes.IndianRed;
                Changed(true);
            };
            control = box;
        }
        // The check box shows the title as its content, so it gets no separate label.
        if (control is not CheckBox) panel.Children.Add(Label(title, 12, true));
        control.Margin = new Thickness(0, 0, 0, 10);
        AutomationProperties.SetName(control, title);
        MarkHelp(control, title, FieldHoverHelp(key, title, control));
        panel.Children.Add(control);
    }

    private void UpdateCompactEditorChrome()
    {
        // In a narrow window the project name moves to the second toolbar row, so the commands keep
        // their room.
        if (_name is null || LogicalTreeHelper.GetParent(_name) is not DockPanel host || LogicalTreeHelper.GetParent(host) is not StackPanel stack || stack.Children.Count < 2
            || stack.Children[0] is not DockPanel toolbar || stack.Children[1] is not DockPanel compactRow) return;
        // Below 1100 pixels the name moves to the compact row, which is shown only while it holds
        // the name.
        var target = stack.ActualWidth < 1100 ? compactRow : toolbar;
        compactRow.Visibility = target == compactRow ? Visibility.Visible : Visibility.Collapsed;
        // When the name is already in the target row, nothing moves.
        if (ReferenceEquals(host, target)) return;
        host.Children.Remove(_name);
        target.Children.Add(_name);
    }

    /// <summary>The view's default applies until the activity is toggled: regular expands only containers.</summary>
    private bool IsExpanded(JsonObject activity) =>
        _activityExpansion.TryGetValue(activity["id"]!.ToString(), out var expanded) ? expanded
        : _view == "max" || (_view == "regular" && ActivityCatalog.IsContainer(activity["type"]?.ToString()));

    private void SetExpanded(JsonObject activity, bool expanded)
    {
        _activityExpansion[activity["id"]!.ToString()] = expanded;
        // The inspector is not rebuilt, so expanding a card keeps its editors and their focus.
        RenderWorkflow(false);
    }

    /// <summary>Redraws after a change to the workflow's shape; history and autosave follow only real edits.</summary>
    private void NotifyStructuralEdit()
    {
        // The document is compared with the last recorded history, so a drag that ends where it
        // started records no undo step.
        if (_document.ToJsonString() != _historyCurrent) Changed();
        RenderWorkflow();
    }

    /// <summary>
    /// Records an undo step and restarts the autosave delay. Typing becomes one undo step: only the
    /// first keystroke after another change records the state before it.
    /// </summary>
    private void Changed(bool textEdit = false)
    {
        // The test is on the string instance, not its value. Any other change replaces
        // _historyCurrent and ends the run, so the next keystroke records a new step. Typing "abc"
        // records one step at "a"; "b" and "c" only move _historyCurrent forward.
        if (textEdit && _typedSnapshot is not null && ReferenceEquals(_typedSnapshot, _historyCurrent) && !_restoring) _historyCurrent = _typedSnapshot = _document.ToJsonString();
        else { RecordHistory(); _typedSnapshot = textEdit ? _historyCurrent : null; }
        // Restarting the timer delays the autosave until edits pause.
        _save.Stop(); _save.Start();
        Status("Unsaved changes");
    }

    private void RecordHistory(string label) { RecordHistory(); Status(label); }

    private static ImageSource? ReadPreview(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the image file is not left open.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at width 180 keeps the preview small in memory; the height follows the
            // aspect ratio.
            image.DecodePixelWidth = 180;
            image.UriSource = new Uri(Path.GetFullPath(path));
            image.EndInit();
            // Frozen, the image can be used from any thread.
            image.Freeze();
            return image;
        }
        catch (Exception error) when (error is IOException or NotSupportedException or FileFormatException) { return null; }
    }

    private void AddActivity(string type, JsonArray? scope = null, bool selectAdded = true)
    {
        if (_busy || _recording) return;
        scope ??= CurrentScope();
        var step = ActivityCatalog.Create(type);
        // The group id makes the new step pass the membership filter of the open group.
        if (_focusedGroupId is not null) step["visualGroupId"] = _focusedGroupId;
        scope.Add(step);
        Changed();
        if (!selectAdded) return;
        SelectActivity(step, scope, ModifierKeys.None, false);
        // A new step starts expanded whatever the view's default.
        _activityExpansion[step["id"]!.ToString()] = true;
        RenderWorkflow();
    }

    private void SelectActivity(JsonObject activity) => SelectActivity(activity, activity.Parent as JsonArray ?? (JsonArray)_document["activities"]!);

    /// <summary>Copies the breakpoints just set in the catalog into the activities.</summary>
    private void DebugWorkflow()
    {
        void Apply(JsonArray items)
        {
            foreach (var item in items.OfType<JsonObject>())
            {
                // When Breakpoint gives no bool, the property is left as it is. Branch arrays are
                // walked recursively.
                if (ActivityCatalog.Breakpoint(item["id"]!.ToString()) is bool on) item["properties"]!["breakpoint"] = on;
                foreach (var key in WorkspaceStore.BranchKeys) if (item[key] is JsonArray branch) Apply(branch);
            }
        }
        Apply((JsonArray)_document["activities"]!);
        Changed(); RenderWorkflow();
    }

    private bool ConfirmArtifactDependents(JsonObject activity, string action) =>
        MessageBox.Show(this, $"{action} from \"{activity["name"]}\"?", action, MessageBoxButton.OKCancel) == MessageBoxResult.OK;

    /// <summary>
    /// The open project keeps the editor's copy, which is marked changed so it is saved; another
    /// file is opened in its place.
    /// </summary>
    private void LoadWorkflow(string path)
    {
        if (!File.Exists(path)) { Changed(); return; }
        var loaded = WorkspaceStore.Parse(File.ReadAllText(path));
        // The same project keeps the editor's copy and only marks it changed.
        if (loaded["projectId"]?.ToString() == _document["projectId"]?.ToString()) { Changed(); return; }
        ResetProjectEditor(loaded, _mode, true);
    }

    private void MoveActivity(JsonObject activity, int offset)
    {
        if (_busy || _recording || activity.Parent is not JsonArray owner) return;
        var from = owner.IndexOf(activity);
        // The target is clamped to the ends. Moving the first step up gives the same index and
        // changes nothing.
        var to = Math.Clamp(from + offset, 0, owner.Count - 1);
        if (to == from) return;
        // The index is used after the removal. Moving index 2 down by one removes it and inserts
        // at 3 in the shorter list, just after its old neighbour.
        owner.RemoveAt(from);
        owner.Insert(to, activity);
        Changed(); RenderWorkflow();
    }

    /// <summary>A plain click on a card of a multi-selection opens the menu for the whole selection.</summary>
    private bool ShowSelectedActivityMenu(DependencyObject? source)
    {
        // Only a plain click with two or more activities selected opens the shared menu.
        if (_selectedIds.Count < 2 || Keyboard.Modifiers != ModifierKeys.None || Ancestor<Border>(source) is not { } card) return false;
        // The walk goes up to the first card that belongs to the selection and has a menu.
        for (DependencyObject? current = card; current is not null; current = HoverParent(current))
            if (current is Border { Tag: string id, ContextMenu: { } menu } && _selectedIds.Contains(id)) { menu.PlacementTarget = (UIElement)current; menu.IsOpen = true; return true; }
        return false;
    }

    private void ClearActivitySelection()
    {
        _selectedIds.Clear();
        _selected = null;
        _selectedParent = _selectionScope = null;
        _selectionAnchor = null;
    }

    /// <summary>The activities released together from one group by Ungroup.</summary>
    private IEnumerable<string> GroupChildIds(JsonObject group) =>
        _ungroupedActivities.Where(pair => ReferenceEquals(pair.Value, group)).Select(pair => pair.Key);

    private void SelectReleasedGroupChildren(JsonObject group)
    {
        var ids = GroupChildIds(group).ToArray();
        // The first released activity decides the scope. If it is not found, the selection is left
        // unchanged.
        if (ids.Length == 0 || Find((JsonArray)_document["activities"]!, ids[0]) is not { Parent: JsonArray scope } first) return;
        _selectionScope = _selectedParent = scope;
        _selectedIds.Clear();
        _selectedIds.UnionWith(ids);
        _selected = first;
        _selectionAnchor = ids[0];
    }

    /// <summary>
    /// Removes the group definition; its activities and subgroups move to the group's parent and
    /// stay selected together.
    /// </summary>
    private void UngroupSelection(string groupId)
    {
        if (_busy || _recording || Group(groupId) is not { } group) return;
        // Null means the group is top level, so released items lose their group id.
        var parent = group["parentId"]?.ToString();
        void Release(JsonArray items)
        {
            foreach (var item in items.OfType<JsonObject>())
            {
                if (item["visualGroupId"]?.ToString() == groupId)
                {
                    if (parent is null) item.Remove("visualGroupId"); else item["visualGroupId"] = parent;
                    // The group object is kept by reference for reselection. A later ungroup of
                    // the same activity overwrites its entry.
                    _ungroupedActivities[item["id"]!.ToString()] = group;
                }
                foreach (var key in WorkspaceStore.BranchKeys) if (item[key] is JsonArray branch) Release(branch);
            }
        }
        Release((JsonArray)_document["activities"]!);
        // Subgroups move up to the released group's parent as well.
        foreach (var child in VisualGroups.Definitions(_document).OfType<JsonObject>().Where(g => g["parentId"]?.ToString() == groupId))
            if (parent is null) child.Remove("parentId"); else child["parentId"] = parent;
        // The definition is removed, but the object stays reachable through _ungroupedActivities
        // for the reselection below.
        VisualGroups.Definitions(_document).Remove(group);
        SelectReleasedGroupChildren(group);
        Changed(); RenderWorkflow();
    }

    private Task ExportGroupAsync(JsonObject group, JsonArray? scope) => Guard(async () =>
    {
        var package = VisualGroups.Export(_document, group["id"]!.ToString());
        var dialog = new SaveFileDialog { Filter = "Station group|*.stationgroup.json", FileName = (group["name"]?.ToString() ?? "Group") + ".stationgroup.json" };
        // A cancelled dialog writes nothing.
        if (dialog.ShowDialog(this) == true) await WorkspaceStore.SaveAtomicAsync(dialog.FileName, package);
    });

    /// <summary>What an activity points at: a control ("element"), a window, a browser page, or nothing.</summary>
    private static string TargetKind(JsonObject activity) => activity["properties"]?["selectorEngine"]?.ToString() == "browser" ? "browser" : activity["type"]?.ToString() switch
    {
        "click" or "type" or "hover" or "scroll" or "drag_drop" or "get_element" or "set_value" or "set_checked" or "select_item" or "wait_element" or "read_text" or "find_elements" or "extract_table" or "upload_file" => "element",
        "focus_window" or "wait_window" or "window_action" or "close_application" or "app_scope" => "window",
        "browser_action" or "navigate_url" => "browser",
        _ => "none"
    };

    /// <summary>A stand-alone variables grid: name, enabled state and value, with the type column added after the name.</summary>
    private void Variables(DataGrid table, JsonArray vars)
    {
        var widths = _variableColumnWidths ?? [440, 132, 42, 272, 46];
        table.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding(nameof(VariableCell.Name)) { ValidatesOnExceptions = true }, Width = widths[0] });
        table.Columns.Add(new DataGridCheckBoxColumn { Header = "Off", Binding = new Binding(nameof(VariableCell.Disabled)) { Mode = BindingMode.OneWay }, IsReadOnly = true, Width = widths[2] });
        table.Columns.Add(new DataGridTextColumn { Header = "Value", Binding = new Binding(nameof(VariableCell.Value)) { ValidatesOnExceptions = true }, Width = widths[3] });
    }

    private void ExtendVariableSelection(DataGrid table, VariableCell[] rows, VariableCell target)
    {
        // If the current cell is not one of these rows, the range starts at the first row.
        var from = Math.Max(0, Array.IndexOf(rows, table.CurrentCell.Item as VariableCell));
        // If the target is not found, the range ends at the last row.
        var to = Array.IndexOf(rows, target) is >= 0 and var index ? index : rows.Length - 1;
        table.SelectedItems.Clear();
        // The range is inclusive and works in either direction.
        for (var i = Math.Min(from, to); i <= Math.Max(from, to); i++) table.SelectedItems.Add(rows[i]);
    }

    private void ToggleVariableSelection(DataGrid table, VariableCell[] rows, VariableCell target)
    {
        // A target that is not found toggles the last row.
        var item = Array.IndexOf(rows, target) >= 0 ? target : rows[^1];
        if (table.SelectedItems.Contains(item)) table.SelectedItems.Remove(item); else table.SelectedItems.Add(item);
        table.CurrentCell = new DataGridCellInfo(item, table.Columns[1]);
    }

    /// <summary>The row under the drop point; below the last row the end of the list.</summary>
    private static int VariableRowIndex(DataGrid table, DependencyObject? source) =>
        source is null ? -1 : Ancestor<DataGridRow>(source)?.GetIndex() ?? table.Items.Count;

    /// <summary>Activities refer to variables by name, so a new variable order needs no change in them.</summary>
    private static void ApplyOrder(JsonArray activities, Dictionary<string, JsonObject> variablesById) { }

    private void ChangeFocusedVariable(string variableId, bool edit)
    {
        if (_variableTable?.Items.OfType<VariableCell>().FirstOrDefault(cell => cell.Id == variableId) is not { } row) return;
        _variableTable.SelectedItem = row;
        _variableTable.CurrentCell = new DataGridCellInfo(row, _variableTable.Columns[1]);
        _variableTable.ScrollIntoView(row);
        if (edit) _variableTable.BeginEdit();
    }

    /// <summary>Everything that shows variable names is rebuilt, and the variable keeps the focus.</summary>
    private void NotifyNameChanged(string variableId)
    {
        Changed();
        Render();
        // The focus waits until the rebuilt grid is loaded, since Render has just replaced it.
        Dispatcher.BeginInvoke(() => ChangeFocusedVariable(variableId, false), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Only a known type, matched exactly after trimming, is stored; other text stays marked and blocks runs.</summary>
    private void SelectVariableType(VariableCell item, string type)
    {
        type = type.Trim();
        // The key combines the variable id with "type", so each variable has one invalid type
        // entry.
        if (!VariableTypes.Contains(type)) { _invalidVariableEdits.Add(item.Id + "type"); return; }
        _invalidVariableEdits.Remove(item.Id + "type");
        // An unchanged type needs no refresh of the grid.
        if (item.Type == type) return;
        item.Type = type;
        _variableTable?.Items.Refresh();
    }

    private void FinishVariableTypeEditing(TextBox input)
    {
        // Leaving the editor shows the stored type again, dropping any invalid text.
        if (input.DataContext is VariableCell item) input.Text = item.Type;
        SetValidationBorder(input, false);
        _variableTable?.Focus();
    }

    private sealed partial class VariableCell
    {
        /// <summary>Cells built from a variable's values; the grid's rows also get Owner and Node so edits reach the document.</summary>
        public string Id = "";
        public VariableCell() { }
        [SetsRequiredMembers]
        public VariableCell(string id, string name, string type, string value, string? storedId)
        {
            Id = id;
            Owner = null!;
            Node = new JsonObject { ["id"] = storedId, ["name"] = name, ["type"] = type, ["value"] = value };
        }
    }
}
