using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// An edit control is disabled while a run, recording or project removal is active, and
    /// UpdateBusy keeps it so. Other buttons, such as those of the text composer that opens while
    /// recording, stay usable. A failing action is reported instead of leaving the handler.
    /// </summary>
    private Button Action(string text, Action action, bool primary = false, bool edit = false)
    {
        // Height 32 and the bottom margin keep buttons level when a row wraps them together with
        // other controls.
        var button = new Button { Content = text, Height = 32, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 6), VerticalAlignment = VerticalAlignment.Center };
        if (primary)
        {
            button.SetResourceReference(BackgroundProperty, "Accent");
            button.SetResourceReference(ForegroundProperty, "AccentText");
        }
        // The handler catches everything, so a failing action is reported and never leaves the
        // Click event.
        button.Click += (_, _) => { try { action(); } catch (Exception error) { Report(error); } };
        if (edit)
        {
            // A new edit button starts in the current busy state. UpdateBusy only reaches buttons
            // already in _editControls.
            button.IsEnabled = !_busy && !_recording && !_projectRemovalPending;
            _editControls.Add(button);
        }
        return button;
    }

    /// <summary>
    /// Guard never faults, so the task that Action drops can never leave an unobserved exception.
    /// </summary>
    private Button AsyncAction(string text, Func<Task> action, bool primary = false, bool edit = false) =>
        Action(text, () => Guard(action), primary, edit);

    private Button IconAction(string icon, string? text, Action action, bool primary = false, bool edit = false)
    {
        var button = Action(text ?? "", action, primary, edit);
        // The icon of a primary button takes AccentText so it matches the button's text colour.
        var iconElement = NativeDesign.Icon(icon, 16, primary ? (Brush)FindResource("AccentText") : null);
        button.Content = text is null ? iconElement : Row(iconElement, new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        // An icon-only button gets an even, smaller padding.
        if (text is null) button.Padding = new Thickness(6);
        // An icon-only button has no visible text, so screen readers get the icon name instead.
        AutomationProperties.SetName(button, text ?? icon);
        return button;
    }

    private static TextBlock Label(string text, double size = 14, bool muted = false)
    {
        var label = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        if (muted) label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        return label;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    private Border Card(UIElement child, Thickness? margin = null)
    {
        var card = new Border { Child = child, Padding = new Thickness(16), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Margin = margin ?? new Thickness(0, 0, 0, 12) };
        card.SetResourceReference(Border.BackgroundProperty, "Surface");
        card.SetResourceReference(Border.BorderBrushProperty, "Border");
        return card;
    }

    private static void Menu(Button anchor, ContextMenu menu) { menu.PlacementTarget = anchor; menu.IsOpen = true; }
    private void Status(string text) => _status.Text = text;

    /// <summary>Runs an action and shows its failure; the returned task never faults.</summary>
    private async Task Guard(Func<Task> action)
    {
        try { await action(); }
        catch (Exception error) { Report(error); }
    }

    private void Report(Exception error)
    {
        Log(error.Message);
        // Once the window is closed, the failure is only logged and no dialog is opened on it.
        if (!_closed) MessageBox.Show(this, error.Message, "EvdeTix Station", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void AddContextItem(ContextMenu menu, string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => { try { action(); } catch (Exception error) { Report(error); } };
        menu.Items.Add(item);
    }

    /// <summary>The badge docks right before the row's filling label.</summary>
    private void AddBadge(Panel row, string icon, string toolTip, Action action, Brush? brush = null)
    {
        var badge = new Button { Content = NativeDesign.Icon(icon, 13, brush ?? (Brush)FindResource("Muted")), Width = 22, Height = 22, Padding = new Thickness(2), Margin = new Thickness(4, 0, 0, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, ToolTip = toolTip };
        AutomationProperties.SetName(badge, toolTip);
        badge.Click += (_, _) => action();
        // The badge goes in first. A DockPanel whose last child fills keeps the label last, and
        // each newer badge takes the far right edge with older ones to its left.
        DockPanel.SetDock(badge, Dock.Right);
        row.Children.Insert(0, badge);
    }

    private MenuItem ColorMenu(JsonObject group, bool disabled)
    {
        var menu = new MenuItem { Header = "Color", IsEnabled = !disabled };
        foreach (var color in VisualGroups.Colors)
        {
            // The check shows the group's current colour. Each VisualGroups.Colors entry must
            // parse with BrushConverter, or building the menu throws.
            var item = new MenuItem { Header = color, IsChecked = group["color"]?.ToString() == color, Icon = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3), Background = (Brush)new BrushConverter().ConvertFromString(color)! } };
            // The group is changed in place, then the workflow is rebuilt so the new colour shows.
            item.Click += (_, _) => { group["color"] = color; Changed(); RenderWorkflow(); };
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>A click-through window beside the pointer that names the dragged variables.</summary>
    private Window PhantomWindow(VariableCell[] items)
    {
        // The phantom is its own top-level window, so the pointer position is turned into screen
        // coordinates.
        var position = PointToScreen(System.Windows.Input.Mouse.GetPosition(this));
        var card = Card(Label(string.Join(", ", items.Select(item => item.Name)), 12), new Thickness(0));
        card.Padding = new Thickness(8, 4, 8, 4);
        // The 12-pixel offset keeps the card off the pointer. No hit testing and no activation
        // keep it from taking clicks or focus during the drag.
        return new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = false, IsHitTestVisible = false, SizeToContent = SizeToContent.WidthAndHeight, Left = position.X + 12, Top = position.Y + 12, Content = card };
    }

    private static DependencyObject? Ancestor(DependencyObject? source, Type type) => Ancestors(source, type).FirstOrDefault();
    private static T? Ancestor<T>(DependencyObject? source) where T : DependencyObject => Ancestor(source, typeof(T)) as T;
    private static IEnumerable<DependencyObject> Ancestors(DependencyObject? source, Type type)
    {
        // The walk yields source itself first if it matches, then each matching ancestor, nearest
        // first. A null source yields nothing.
        for (var current = source; current is not null; current = HoverParent(current)) if (type.IsInstanceOfType(current)) yield return current;
    }
    /// <summary>True inside a button, text input, combo box or other control that handles its own clicks.</summary>
    private static bool IsInteractive(DependencyObject? source) =>
        Ancestor(source, typeof(ButtonBase)) is not null || Ancestor(source, typeof(TextBoxBase)) is not null || Ancestor(source, typeof(ComboBox)) is not null || Ancestor(source, typeof(Thumb)) is not null;

    private static void SetValidationBorder(TextBox input, bool invalid)
    {
        // A valid input has no border at all, not just a plain one.
        input.BorderThickness = new Thickness(invalid ? 1 : 0);
        input.BorderBrush = invalid ? Brushes.IndianRed : null;
        input.ToolTip = invalid ? "Choose a supported type." : null;
    }

    /// <summary>Keys such as "{$station.ui.m.a188}" are returned as they are.</summary>
    private static string T(string key) => key;
}
