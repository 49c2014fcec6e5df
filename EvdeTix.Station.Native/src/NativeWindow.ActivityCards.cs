/*
 * Builds the WPF cards that show workflow activities, which are JSON objects, in the editor, along
 * with the annotation dialogs and the one-line summaries shown on each card. RenderActivities
 * either hands off to RenderGroupedActivities or builds one card per activity, recursing into
 * branch arrays for nested steps. Card handlers change shared selection state (_selected,
 * _selectedIds, _pendingSelectionActivity) and per-activity expanded flags, then redraw through
 * RenderWorkflow or NotifyStructuralEdit, and record edits with Changed. Layout and click
 * behaviour depend on _mode (lite, pro, bridge) and _view (ultra, regular).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MediaBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfPoint = System.Windows.Point;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using System.Windows.Threading;

namespace EvdeTix.Station.Native
{
    public sealed partial class NativeWindow : Window
    {
        /// <summary>
        /// Adds one card per activity to target, and depth grows by one for each nested branch
        /// level. When entries is given it replaces the objects read from activities, and with
        /// decorate true the whole job goes to the grouped renderer instead.
        /// </summary>
        void RenderActivities(JsonArray activities, StackPanel target, int depth,
            IReadOnlyList<JsonObject> entries = null, bool decorate = true)
        {
            var items = entries ?? activities.OfType<JsonObject>().ToArray();
            if (decorate)
            {
                RenderGroupedActivities(activities, target, depth, items);
                return;
            }
            foreach (var activity in items)
            {
                var card = new StackPanel();
                var row = new DockPanel();
                var type = activity["type"].ToString();
                // Only these basic input steps show their own name in lite mode; every other type
                // is shown as a guided "Advanced steps" card.
                var simple = type is "click" or "type" or "hotkey" or "delay" or "scroll";
                var guided = _mode == "lite" && !simple;
                var definition = ActivityCatalog.Find(type);
                // The accent colour comes from the catalog definition, and a fixed hex value is
                // used when the type has no definition or no colour.
                var color = new System.Windows.Media.SolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(definition?["color"]?.ToString() ?? "#ad5cd6"));
                var drag = NativeDesign.Icon("GripVertical", 12, FindResource("Muted") as System.Windows.Media.Brush); drag.Margin = new Thickness(0, 0, 10, 0); DockPanel.SetDock(drag, Dock.Left); row.Children.Add(drag);
                // expanded is captured once at render time, so the disclosure button flips the
                // state as it was when this card was built and then reports a structural edit.
                var expanded = IsExpanded(activity);
                var disclosure = IconAction(expanded ? "ChevronUp" : "ChevronDown", null, () =>
                {
                    SetExpanded(activity, !expanded);
                    NotifyStructuralEdit();
                });
                disclosure.Width = 18; disclosure.Height = 24; disclosure.Padding = new Thickness(2);
                disclosure.BorderThickness = new Thickness(0);
                disclosure.Margin = new Thickness(0, 0, 4, 0);
                disclosure.ToolTip = expanded ? "Collapse activity details" : "Expand activity details";
                // The automation name joins the tooltip and the activity name, for example "Expand
                // activity details: Open page".
                AutomationProperties.SetName(disclosure, disclosure.ToolTip + ": " + activity["name"]?.ToString());
                DockPanel.SetDock(disclosure, Dock.Left); row.Children.Add(disclosure);
                var iconBorder = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(5), Background = new System.Windows.Media.SolidColorBrush(WpfColor.FromArgb(30, color.Color.R, color.Color.G, color.Color.B)), Child = NativeDesign.Icon(definition?["icon"]?.ToString() ?? "Code", 15, color), Margin = new Thickness(0, 0, 8, 0) }; DockPanel.SetDock(iconBorder, Dock.Left); row.Children.Add(iconBorder);
                // In ultra view, pro and bridge modes toggle expansion and then select. Elsewhere
                // an expanded card collapses and is selected, while a collapsed card expands only
                // in pro or bridge. Lite mode never expands from the label.
                var label = Action(guided ? "Advanced steps" : activity["name"]?.ToString() ?? type, () =>
                {
                    if (_view == "ultra")
                    {
                        if (_mode == "pro" || _mode == "bridge")
                            SetExpanded(activity, !IsExpanded(activity));
                        SelectActivity(activity);
                        return;
                    }
                    if (IsExpanded(activity))
                    {
                        SetExpanded(activity, false);
                        SelectActivity(activity);
                        return;
                    }
                    if (_mode == "pro" || _mode == "bridge")
                        SetExpanded(activity, true);
                    SelectActivity(activity);
                });
                MarkActivityHelp(label, definition);
                label.Background = System.Windows.Media.Brushes.Transparent; label.BorderThickness = new Thickness(0);
                label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left; label.Padding = new Thickness(0); label.Margin = new Thickness(0);
                label.Height = _view == "ultra" ? 22 : 28;
                var body = new StackPanel();
                var title = activity["name"]?.ToString() ?? type;
                var details = Summary(activity);
                // Ultra view packs title and details into one tree-style line, e.g. a delay named
                // Wait with duration 500 reads "├─ Wait · 500ms". The next line sets it in
                // Consolas and hides the icon and grip.
                var titleText = new TextBlock { Text = _view == "ultra" ? "├─ " + title + (details.Length > 0 ? " · " + details : "") : guided ? "Advanced steps" : title, FontSize = 12, FontWeight = _view == "ultra" ? FontWeights.Normal : FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
                if (_view == "ultra") { titleText.FontFamily = new System.Windows.Media.FontFamily("Consolas"); iconBorder.Visibility = Visibility.Collapsed; drag.Visibility = Visibility.Collapsed; }
                body.Children.Add(titleText);
                // Outside ultra view the summary gets its own muted second line, and only when it
                // is not empty.
                if (details.Length > 0 && _view != "ultra") body.Children.Add(new TextBlock { Text = details, FontSize = 12, Foreground = FindResource("Muted") as System.Windows.Media.Brush, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 600 });
                label.Content = body;
                row.Children.Add(label);
                // Each activity is expected to carry a properties object; it is indexed below
                // without a null check.
                var properties = (JsonObject)activity["properties"];
                if (guided) card.Children.Add(Label("Included in run · Edit in Pro", 11, true));
                // The screenshot path is taken from properties first and falls back to the
                // activity itself.
                var previewPath = properties["screenshotPath"]?.ToString() ?? activity["screenshotPath"]?.ToString();
                // A thumbnail is shown only on collapsed cards in lite mode and regular view, and
                // only when ReadPreview returns an image. Inserting it at index 0 docks it before
                // the grip, and clicking it toggles expansion.
                if (_mode == "lite" && _view == "regular" && !expanded)
                {
                    var previewBitmap = ReadPreview(previewPath);
                    if (previewBitmap != null) {
                        var preview = new Image { Source = previewBitmap, Width = 90, Height = 58, Stretch = System.Windows.Media.Stretch.UniformToFill, Margin = new Thickness(0, 0, 10, 0) };
                        var previewButton = Action("", () => SetExpanded(activity, !IsExpanded(activity))); previewButton.Content = preview; DockPanel.SetDock(previewButton, Dock.Left); row.Children.Insert(0, previewButton);
                    }
                }
                card.Children.Add(row);
                if (expanded) AddActivityDetails(activity, card);
                // In pro and bridge modes, each branch array named in WorkspaceStore.BranchKeys is
                // drawn as an indented nested list. This happens in ultra view always and
                // otherwise only when the card is expanded.
                if ((_mode == "pro" || _mode == "bridge") && (expanded || _view == "ultra"))
                foreach (var key in WorkspaceStore.BranchKeys)
                {
                    if (activity[key] is JsonArray children)
                    {
                        var branch = new StackPanel { Margin = new Thickness(16, 6, 0, 0) };
                        branch.Children.Add(Label(key, 11, true));
                        // This recursive call keeps the default decorate value, so nested branches
                        // go through the grouped renderer.
                        RenderActivities(children, branch, depth + 1);
                        branch.Children.Add(Action("＋ Add step here", () =>
                        {
                            // A click step is appended to this branch, and the branch's last
                            // element, taken to be the new step, becomes the selection.
                            AddActivity("click", children, selectAdded: false);
                            _selected = (JsonObject)children[children.Count - 1];
                            NotifyStructuralEdit();
                        }, false, true));
                        card.Children.Add(branch);
                    }
                }
                var cardBorder = Card(card, new Thickness(0, 0, 0, 4));
                cardBorder.Padding = _view == "ultra" ? new Thickness(2, 0, 2, 0) : new Thickness(8);
                cardBorder.CornerRadius = new CornerRadius(_view == "ultra" ? 4 : 12);
                // In ultra view a border shows only on selected cards: thickness 1 when the id is
                // in _selectedIds or this object is _selected, and 0 otherwise.
                if (_view == "ultra") { cardBorder.Background = System.Windows.Media.Brushes.Transparent; cardBorder.Margin = new Thickness(0, 0, 0, 1); cardBorder.BorderThickness = new Thickness(!_selectedIds.Contains(activity["id"].ToString()) && !ReferenceEquals(_selected, activity) ? 0 : 1); }
                // Both multi-selection membership and being the single selected object give the
                // accent border.
                if (_selectedIds.Contains(activity["id"].ToString()) || ReferenceEquals(_selected, activity)) cardBorder.BorderBrush = FindResource("Accent") as System.Windows.Media.Brush;
                cardBorder.Tag = activity["id"]?.ToString(); MarkActivityHelp(cardBorder, definition);
                var context = new ContextMenu();
                var hasBreakpoint = properties["breakpoint"]?.GetValue<bool>() ?? false;
                AddContextItem(context, hasBreakpoint ? "Remove breakpoint" : "Add breakpoint", () =>
                {
                    // The breakpoint is set to the opposite of the flag captured at render time,
                    // and then DebugWorkflow runs.
                    ActivityCatalog.SetBreakpoint(activity["id"].ToString(), !hasBreakpoint);
                    DebugWorkflow();
                });
                var annotation = activity["annotation"]?.ToString() ?? "";
                AddContextItem(context, string.IsNullOrWhiteSpace(annotation) ? "Add annotation" : "Edit annotation", () => EditAnnotation(activity));
                if (!string.IsNullOrWhiteSpace(annotation))
                    AddContextItem(context, "Remove annotation", () =>
                    {
                        // The annotation is removed only if ConfirmArtifactDependents returns
                        // true; then the change is recorded and the workflow redrawn.
                        if (ConfirmArtifactDependents(activity, "Remove annotation")) { activity.Remove("annotation"); Changed(); RenderWorkflow(); }
                    });
                var bookmarked = activity["isBookmarked"]?.GetValue<bool>() ?? false;
                AddContextItem(context, bookmarked ? "Remove bookmark" : "Add bookmark", () =>
                {
                    var state = WorkspaceStore.ToggleBookmark(activity["id"].ToString());
                    // The flag is recomputed from the returned bookmark state, which holds the
                    // bookmarked activity ids.
                    activity["isBookmarked"] = state.Bookmarks.Contains(activity["id"].ToString());
                    Changed();
                    RenderWorkflow();
                });
                // The red dot is inserted at index 0 so it docks to the left of anything already
                // in the row, such as the preview and grip.
                if (hasBreakpoint)
                {
                    var breakpoint = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = System.Windows.Media.Brushes.IndianRed, Margin = new Thickness(0, 0, 8, 0), ToolTip = "Breakpoint: execution pauses before this activity", VerticalAlignment = System.Windows.VerticalAlignment.Center };
                    DockPanel.SetDock(breakpoint, Dock.Left);
                    row.Children.Insert(0, breakpoint);
                }
                if (!string.IsNullOrWhiteSpace(annotation))
                    AddBadge(row, "Info", "View annotation", () => ShowAnnotation(activity));
                if (bookmarked)
                    AddBadge(row, "Bookmark", "Bookmarked activity", () => { }, FindResource("Accent") as MediaBrush);
                // Combine typed text and the items below work on the current selection or document
                // rather than only on this card's activity, except Move up and Move down.
                AddContextItem(context, "Combine typed text", () => CombineTypedText());
                // Recording after this step is offered only in lite and pro modes. The recorder
                // dialog is modal, and the workflow is reloaded from SavePath once it closes.
                if (_mode == "lite" || _mode == "pro")
                AddContextItem(context, "Record after this step", () =>
                {
                    new RecorderWindow(_runtimePath) { Owner = this, InsertAfterActivity = activity }.ShowDialog();
                    LoadWorkflow(SavePath);
                    // The activity is looked up again, since a reload replaces the document's objects.
                    _selected = Find((JsonArray)_document["activities"]!, activity["id"]!.ToString());
                    RenderWorkflow();
                });
                AddContextItem(context, "Group activities (Ctrl+G)", () => GroupSelection());
                AddContextItem(context, "Delete selected activities", () => DeleteSelection());
                AddContextItem(context, "Move up", () => MoveActivity(activity, -1));
                AddContextItem(context, "Move down", () => MoveActivity(activity, 1));
                // The label follows this activity's disabled flag, but the command toggles every
                // selected activity.
                AddContextItem(context, activity["isDisabled"]?.GetValue<bool>() ?? false ? "Enable (0)" : "Disable (0)", () => ToggleSelectedActivities());
                var more = IconAction("MoreVertical", null, () =>
                {
                    // The More button opens the same context menu, anchored to the card's row.
                    context.PlacementTarget = row; context.IsOpen = true;
                });
                more.Width = 24; more.Height = 24; more.Margin = new Thickness(8, 0, 0, 0);
                // It is inserted at index 0 like the other extras but docks to the right edge.
                DockPanel.SetDock(more, Dock.Right); row.Children.Insert(0, more);
                // Disabled activities are drawn at 45% opacity.
                cardBorder.Opacity = activity["isDisabled"]?.GetValue<bool>() ?? false ? .45 : 1;
                cardBorder.ContextMenu = context;
                cardBorder.MouseLeftButtonDown += (_, evt) =>
                {
                    // The selection animation and the selected-activity menu each get the click
                    // first and consume it when they claim it.
                    if (ActionCanvas.BeginSelectionAnimation(evt.OriginalSource as FrameworkElement, cardBorder, evt.GetPosition(cardBorder))) { evt.Handled = true; return; }
                    if (ShowSelectedActivityMenu(evt.OriginalSource as DependencyObject)) { evt.Handled = true; return; }
                    // Lite mode has no multi-selection: a click clears the selection and toggles
                    // expansion.
                    if (_mode == "lite")
                    {
                        ClearActivitySelection();
                        SetExpanded(activity, !IsExpanded(activity));
                        evt.Handled = true;
                        return;
                    }
                    _pendingSelectionActivity = activity;
                    _suppressSelectionStart = false;
                    SelectActivity(activity);
                    var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                    var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    var id = activity["id"].ToString();
                    if (ctrl)
                    {
                        // Ctrl toggles the id in _selectedIds. Container activities can be removed
                        // from the set but are never added to it.
                        if (!_selectedIds.Remove(id) && !ActivityCatalog.IsContainer(activity["type"]?.ToString()))
                            _selectedIds.Add(id);
                    }
                    else if (shift && _ungroupedActivities.TryGetValue(id, out var shiftGroup))
                    {
                        // Shift on an activity released from a group treats the group's child ids
                        // plus this id as one unit. If all are already selected they are removed,
                        // and _selected moves here if it was the group or one of its members.
                        var groupedIds = new HashSet<string>(GroupChildIds(shiftGroup), StringComparer.Ordinal) { id };
                        if (groupedIds.All(_selectedIds.Contains))
                        {
                            _selectedIds.RemoveWhere(groupedIds.Contains);
                            if (ReferenceEquals(_selected, shiftGroup) || groupedIds.Contains(_selected?["id"]?.ToString())) _selected = activity;
                        }
                        else
                        {
                            // When a fresh Shift selection starts with an empty set, the
                            // previously selected activity is added first so it stays selected
                            // alongside the group.
                            if (!ReferenceEquals(_selected, shiftGroup) && !groupedIds.Contains(_selected?["id"]?.ToString()) && _selectedIds.Count == 0)
                                _selectedIds.Add(_selected["id"].ToString());
                            _selected = activity;
                            _selectedIds.UnionWith(groupedIds);
                        }
                    }
                    else if (ActivityCatalog.IsContainer(activity["type"]?.ToString()))
                    {
                        // Clicking a container selects its released children, and if the container
                        // itself is in _ungroupedActivities its execution view is uncollapsed.
                        SelectReleasedGroupChildren(activity);
                        if (_ungroupedActivities.ContainsKey(activity["id"]?.ToString())) ActivityCatalog.SetExecutionCollapsed(activity["id"]?.ToString(), false);
                    }
                    // The redraw refreshes the border highlights for the new selection.
                    RenderWorkflow(false);
                    evt.Handled = true;
                };
                cardBorder.PreviewMouseRightButtonDown += (_, evt) =>
                {
                    // Right-clicking a released group member selects the group's released children
                    // and marks the event handled.
                    if (_ungroupedActivities.TryGetValue(activity["id"].ToString(), out var group))
                    {
                        SelectReleasedGroupChildren(group);
                        RenderWorkflow(false);
                        evt.Handled = true;
                        return;
                    }
                    // Otherwise the activity becomes selected unless it already belongs to the
                    // selection set with more than one member, or is the sole current selection.
                    // That keeps an existing multi-selection for the context menu.
                    if ((_selectedIds.Count <= 1 && !ReferenceEquals(_selected, activity)) || !_selectedIds.Contains(activity["id"].ToString()))
                        SelectActivity(activity);
                };
                target.Children.Add(cardBorder);
            }
        }

        /// <summary>
        /// Shows the annotation read-only in a modal dialog sized to its content. The text box
        /// scrolls once it passes 320 pixels.
        /// </summary>
        void ShowAnnotation(JsonObject activity)
        {
            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(Label(activity["name"]?.ToString() ?? "Annotation", 14));
            var input = new TextBox { Text = activity["annotation"]?.ToString() ?? "", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(input);
            var dialog = new Window { Owner = this, Title = "Annotation", Width = 380, SizeToContent = SizeToContent.Height, MaxHeight = SystemParameters.WorkArea.Height, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            panel.Children.Add(Action("Close", dialog.Close));
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens a modal editor limited to 10,000 characters. Cancel closes it without touching the
        /// activity.
        /// </summary>
        void EditAnnotation(JsonObject activity)
        {
            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(Label("Activity annotation", 16));
            var input = new TextBox { Text = activity["annotation"]?.ToString() ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 160, MaxLength = 10_000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 12, 0, 12) };
            AutomationProperties.SetName(input, "Annotation text");
            panel.Children.Add(input);
            var dialog = new Window { Owner = this, Title = "Edit annotation", Width = 400, SizeToContent = SizeToContent.Height, MaxHeight = SystemParameters.WorkArea.Height, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            panel.Children.Add(Row(Action("Save", () =>
            {
                // Blank or whitespace-only text removes the key instead of storing an empty
                // annotation. Save then records the change, redraws and closes.
                if (string.IsNullOrWhiteSpace(input.Text)) activity.Remove("annotation");
                else activity["annotation"] = input.Text;
                Changed(); RenderWorkflow(); dialog.Close();
            }, true), Action("Cancel", dialog.Close)));
            dialog.ShowDialog();
        }
        /// <summary>
        /// Builds the short detail text for each type, with defaults for missing properties: a loop
        /// without count reads "5x", a delay with duration 250 reads "250ms". Sensitive type steps
        /// show "Type securely" instead of their text. A hotkey array such as ctrl and s joins to
        /// "ctrl + s". For an if step a missing value adds nothing after the trailing space, e.g.
        /// "x equals ". Any other type shows the first of operation, url or windowTitle that is
        /// present, or an empty string.
        /// </summary>
        static string Summary(JsonObject activity)
        {
            var properties = (JsonObject)activity["properties"];
            return activity["type"]?.ToString() switch
            {
                "delay" => (properties["duration"]?.ToString() ?? "1000") + "ms",
                "loop" => (properties["count"]?.ToString() ?? "5") + "x",
                "if" => (properties["variable"]?.ToString() ?? "var") + " " + (properties["operator"]?.ToString() ?? "equals") + " " + properties["value"],
                "try_catch" => "handle errors",
                "type" => (properties["sensitive"]?.GetValue<bool>() is true ? "Type securely" : properties["text"]?.ToString() ?? properties["value"]?.ToString() ?? ""),
                "hotkey" => properties["keys"] is JsonArray keys ? string.Join(" + ", keys.Select(k => k?.ToString())) : properties["keys"]?.ToString() ?? "",
                _ => properties["operation"]?.ToString() ?? properties["url"]?.ToString() ?? properties["windowTitle"]?.ToString() ?? ""
            };
        }
    }
}
