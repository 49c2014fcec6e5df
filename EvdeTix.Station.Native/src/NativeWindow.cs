/*
 * Rebuilds the window's visual tree whenever the view mode changes, choosing between a small top
 * bar for the home and scheduler views and a full editor toolbar for every other mode. Render
 * first frees the reused status, properties, watch and log controls from their old parents and
 * then clears the root. It then adds a header and the shared body, and hands off to the renderer
 * for the current mode. SetMode is the entry point for switching views: it refuses while busy or
 * recording, may clear the execution log, stores the mode and re-renders. BuildEditorHeader
 * connects toolbar and menu commands, most of them through Guard, and stores the undo, redo,
 * timing and name controls in fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    private void Render()
    {
        HideHoverHelp();
        _refreshActivitySidebar = null;
        // A WPF element can have only one logical parent, so these reused controls must leave the
        // old tree before they are added to a new one; adding an element that still has a parent
        // throws.
        foreach (UIElement element in new UIElement[] { _status, _properties, _watch, _logs })
        {
            Detach(element);
        }
        _root.Children.Clear();
        _editControls.Clear();

        // True only for home and scheduler, so the modes "lite", "pro" and "bridge" all get the
        // editor header from BuildEditorHeader.
        bool lite = _mode is "home" or "scheduler";
        // Three columns: the brand sized to content, a centre column that takes the remaining
        // width, and the status area sized to content.
        var top = new Grid { Margin = new Thickness(24, 0, 24, 0), Height = 64 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var brand = Row(
            BrandLogo(36),
            new TextBlock { Text = "EvdeTix Station", FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) }
        );
        top.Children.Add(brand);
        var center = Row();
        Grid.SetColumn(center, 1);
        center.HorizontalAlignment = HorizontalAlignment.Center;
        if (!lite)
        {
            center.Children.Add(Action("Home", () => SetMode("home"), false, true));
            // WPF buttons do not reliably handle clicking a plain Button
            // inside an open ContextMenu; keep a single clickable arrow trigger.
            var picker = Action(_mode == "lite" ? "Lite  ▾" : "Advanced  ▾", () => { }, false, false);
            var menu = new ContextMenu();
            foreach ((string label, string value) in new[] { ("Lite", "lite"), ("Advanced", "pro") })
            {
                // The items are disabled under the same busy or recording condition that makes
                // SetMode ignore a switch.
                var item = new MenuItem { Header = label, IsEnabled = !_busy && !_recording };
                item.Click += (_, _) => SetMode(value);
                _ = menu.Items.Add(item);
            }
            picker.Click += (_, _) =>
            {
                picker.ContextMenu = menu;
                menu.PlacementTarget = picker;
                menu.IsOpen = true;
            };
            center.Children.Add(picker);
        }
        else
        {
            brand.Children.Add(new TextBlock { Text = "Attended automation", FontSize = 12, Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        top.Children.Add(center);

        _status.FontSize = 12;
        _status.Margin = new Thickness(8, 0, 16, 0);
        // The dot colour is read once here, green when the runtime is ready and goldenrod
        // otherwise, so it changes only on the next Render.
        var statusRow = Row(
            new Ellipse { Width = 8, Height = 8, Fill = _runtime.IsReady ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) : Brushes.Goldenrod },
            _status,
            ThemeButton(),
            HoverHelpButton(),
            IconAction("Settings", null, Settings, false, false)
        );
        Grid.SetColumn(statusRow, 2);
        top.Children.Add(statusRow);

        var header = new Border
        {
            Padding = lite ? new Thickness(0) : new Thickness(16, 0, 16, 0),
            Child = lite ? top : BuildEditorHeader(),
            BorderBrush = (Brush)FindResource("Border"),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // SetResourceReference tracks later changes to the "Surface" resource, while the
        // FindResource call for the border brush captures the value that exists at this moment.
        header.SetResourceReference(BackgroundProperty, "Surface");
        DockPanel.SetDock(header, Dock.Top);
        _root.Children.Add(header);
        _root.Children.Add(_body);

        // Any mode other than home, scheduler or bridge goes to RenderEditor, including "lite" and
        // "pro".
        if (_mode == "home") RenderHome();
        else if (_mode == "scheduler") RenderScheduler();
        else if (_mode == "bridge") RenderBridge();
        else RenderEditor();
        UpdateBusy();
    }

    /// <summary>
    /// A Panel parent loses the element outright. A ContentControl or Decorator parent is cleared
    /// only when the element is actually its content or child, and an element with no parent is
    /// left untouched.
    /// </summary>
    private static void Detach(UIElement element)
    {
        var parent = LogicalTreeHelper.GetParent(element);
        if (parent is Panel panel) panel.Children.Remove(element);
        else if (parent is ContentControl content && ReferenceEquals(content.Content, element)) content.Content = null;
        else if (parent is Decorator decorator && ReferenceEquals(decorator.Child, element)) decorator.Child = null;
    }

    /// <summary>
    /// The pack URI loads the logo from this assembly's resources, and each call creates a new
    /// image and bitmap.
    /// </summary>
    private static Image BrandLogo(double size) => new()
    {
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        Source = new BitmapImage(new Uri("pack://application:,,,/EvdeTix.Station.Native;component/Assets/evdetix-logo.png"))
    };

    private void SetMode(string mode)
    {
        if (_busy || _recording) return;
        // False for both home and scheduler. The log is kept there and cleared only on entering
        // another view while it belongs to a different project.
        bool enteringProjectView = mode is not ("home" or "scheduler");
        // Example: the log belongs to project A and the document is project B; switching to "pro"
        // clears the log, while switching to "home" keeps it. Nothing is cleared when
        // _logProjectId is null.
        if (enteringProjectView && _logProjectId is not null && _logProjectId != _document["projectId"]?.ToString())
            ClearExecutionLog();
        _mode = mode;
        RememberEditor(mode);
        Render();
    }

    private UIElement BuildEditorHeader()
    {
        var toolbar = new DockPanel { Height = 56, LastChildFill = true };
        toolbar.SetResourceReference(Panel.BackgroundProperty, "Surface");

        var brand = Row(BrandLogo(32), new TextBlock { Text = "EvdeTix Station", FontSize = 18, FontWeight = FontWeights.Medium, Margin = new Thickness(8, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(brand, Dock.Left);

        // The Home and Record tabs share this compact sizing, which the loop below applies after
        // both buttons are created.
        var tabs = Row(IconAction("Home", "Home", () => SetMode("home"), false, true),
            IconAction("CircleDot", "Record", () => SetMode("pro"), false, true));
        foreach (Button tab in tabs.Children.OfType<Button>())
        {
            tab.Height = 32;
            tab.FontSize = 12;
            tab.Padding = new Thickness(10, 4, 10, 4);
            tab.BorderThickness = new Thickness(0);
        }
        DockPanel.SetDock(tabs, Dock.Left);

        (string Icon, string Tip, bool Redo)[] historyButtons =
        [
            ("↶", "Undo", false),
            ("↷", "Redo", true)
        ];
        // Undo and redo share one builder; the Redo flag decides which field receives the button
        // and which stack RestoreHistory uses.
        foreach ((string icon, string tip, bool redo) in historyButtons)
        {
            var button = Action(icon, () => RestoreHistory(redo), false, true);
            button.Width = 28;
            button.Height = 28;
            button.Padding = new Thickness(2);
            button.FontSize = 20;
            button.ToolTip = tip;
            if (redo) _redoButton = button; else _undoButton = button;
            // Example: with _undo empty, Undo starts disabled even when the editor is idle.
            button.IsEnabled = !_busy && !_recording && (redo ? _redo.Count : _undo.Count) > 0;
            _ = tabs.Children.Add(button);
        }

        var workspace = new WorkspaceSwitch(_mode)
        {
            IsEnabled = !_busy && !_recording,
            Margin = new Thickness(4, 0, 8, 0)
        };
        // Only "pro" and "bridge" are passed on to SetMode, and any other value from the switch is
        // ignored.
        workspace.ModeChanged += value =>
        {
            if (value is "pro" or "bridge") SetMode(value);
        };
        DockPanel.SetDock(workspace, Dock.Left);

        toolbar.Children.Add(brand);
        toolbar.Children.Add(tabs);
        toolbar.Children.Add(workspace);

        var actions = Row();
        var play = IconAction("Play", "Run", () => Guard(RunAsync), true, true);
        play.Height = 32;
        play.FontSize = 12;
        actions.Children.Add(play);
        // Pause and Stop are added only if a run is already in progress when the header is built,
        // so they appear after a Render that happens while busy.
        if (_busy)
        {
            actions.Children.Add(IconAction("Pause", null, PauseToggle, false, false));
            actions.Children.Add(IconAction("Square", null, () => Guard(StopAsync), false, false));
        }
        // Kept next to Stop so pause timing and element timeout are easy to
        // distinguish while a workflow is operating.
        _timingButton = IconAction("Timer", null, Timing, false, true);
        _timingButton.ToolTip = "Adjust pauses between steps without changing element timeouts.";
        actions.Children.Add(_timingButton);
        actions.Children.Add(ThemeButton());
        actions.Children.Add(HoverHelpButton());
        var more = IconAction("MoreVertical", null, () => { }, false, false);
        // The menu opens below the button and 130 units to the left of its edge.
        var tools = new ContextMenu { Placement = PlacementMode.Bottom, HorizontalOffset = -130 };
        MarkHelp(more, "Editor menu", "Open project commands, Variables and Settings.");
        Item("New project", () => Guard(() => NewProjectAsync(false)));
        Item("Record new task", () => Guard(() => NewProjectAsync(true)));
        Item("Record in existing project", () => SetMode("lite"));
        Item("Duplicate project", () => Guard(() => DuplicateProjectAsync(_document)));
        Item("Open workflow", () => Guard(ImportAsync));
        Item("Import group", () => Guard(ImportGroupAsync));
        Item("Save workflow", () => Guard(() => ExportAsync(_document)));
        Item("Save to automations", () => Guard(async () => { await _store.SaveAutomationAsync(_document); Status("Saved to Projects"); }));
        Item("Variables", Variables);
        Item("Settings", Settings);
        Item("Toggle theme", ToggleTheme);
        more.Click += (_, _) => Menu(more, tools);
        actions.Children.Add(more);
        DockPanel.SetDock(actions, Dock.Right);
        toolbar.Children.Add(actions);

        // Items are added to tools, which is assigned before the first call to this local
        // function.
        void Item(string text, Action action)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => action();
            _ = tools.Items.Add(item);
        }

        var name = MarkHelp(new TextBox { Text = _document["name"]?.ToString() ?? "New Workflow", Height = 32, MaxWidth = 250, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center }, "Project name", "Rename this project in the local library.");
        _name = name;
        name.VerticalContentAlignment = VerticalAlignment.Center;
        name.Margin = new Thickness(12, 0, 16, 0);
        // Each keystroke writes the new name straight into the document and only sets an unsaved
        // status; nothing is saved here.
        name.TextChanged += (_, _) => { _document["name"] = name.Text; Status("Unsaved changes"); };
        toolbar.Children.Add(name);
        // The second row starts collapsed, and UpdateCompactEditorChrome runs on every size change
        // of the stack that holds both rows.
        var compactRow = new DockPanel { Height = 42, Visibility = Visibility.Collapsed };
        var stack = new StackPanel();
        stack.Children.Add(toolbar);
        stack.Children.Add(compactRow);
        stack.SizeChanged += (_, _) => UpdateCompactEditorChrome();
        return stack;
    }
}
