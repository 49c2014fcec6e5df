/*
 * Shows delayed hover help for the Station window. Mouse movement is routed into TrackHover, which
 * walks up from the element under the pointer to pick a described or recognised control, stores it
 * and its description in the shared hover fields, and starts _hoverTimer. On the timer's tick,
 * ShowHoverHelp builds a non-interactive card in a Popup next to the pointer inside the owning
 * window's content. Clicks, key presses, the wheel, deactivation, leaving and closing all go
 * through HideHoverHelp, which stops the timer and clears the popup, target and description
 * together. Titles and texts come from explicit descriptions, tooltips, automation properties,
 * headers or content, with fixed fallback wording keyed by title or control type.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// The class handlers apply to every instance of the listed types, so _hoverHandlersInstalled
    /// keeps them from being registered a second time. The instance subscriptions after the flag
    /// block are added on every call.
    /// </summary>
    private void InitializeHoverHelp()
    {
        if (!_hoverHandlersInstalled)
        {
            _hoverHandlersInstalled = true;
            // Context menus and combo box dropdowns are shown in their own popup trees, so pointer
            // events inside them do not route through the main window; registering on ContextMenu
            // and ComboBoxItem as well as Window lets those events reach the tracker.
            foreach (var type in new[] { typeof(Window), typeof(ContextMenu), typeof(ComboBoxItem) })
            {
                // These class handlers are not bound to any instance, so each one looks up
                // Application.Current.MainWindow and does nothing unless it is a NativeWindow.
                // Passing true also delivers moves that a control has already marked handled.
                EventManager.RegisterClassHandler(type, Mouse.PreviewMouseMoveEvent, new MouseEventHandler((_, e) =>
                {
                    if (Application.Current?.MainWindow is NativeWindow window) window.TrackHover(e.OriginalSource as DependencyObject);
                }), true);
                EventManager.RegisterClassHandler(type, Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, _) =>
                {
                    if (Application.Current?.MainWindow is NativeWindow window) window.HideHoverHelp();
                }), true);
                EventManager.RegisterClassHandler(type, Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler((_, _) =>
                {
                    if (Application.Current?.MainWindow is not NativeWindow station) return;
                    // The mouse-down handler hid the card, so tracking is restarted after the
                    // click. It is queued at Input priority so that it runs after the click has
                    // been processed, and it reads Mouse.DirectlyOver because the element under
                    // the pointer may have changed, for example when a dropdown closes.
                    station.Dispatcher.BeginInvoke(() =>
                        station.TrackHover(Mouse.DirectlyOver as DependencyObject),
                        System.Windows.Threading.DispatcherPriority.Input);
                }), true);
                EventManager.RegisterClassHandler(type, Mouse.MouseLeaveEvent, new MouseEventHandler((_, _) =>
                {
                    if (Application.Current?.MainWindow is NativeWindow window) window.HideHoverHelp();
                }));
            }

            // While the main window is a NativeWindow, standard tooltips are cancelled for every
            // FrameworkElement. A string ToolTip is still read by TrackHover as the body text.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler((_, e) =>
            {
                if (Application.Current?.MainWindow is NativeWindow)
                {
                    // Station owns interactive explanations; this prevents duplicate generic tooltips.
                    e.Handled = true;
                }
            }));
        }
        // TrackHover starts the timer, and ShowHoverHelp and HideHoverHelp both stop it, so each
        // arming leads to at most one card.
        _hoverTimer.Tick += (_, _) => ShowHoverHelp();
        Deactivated += (_, _) => HideHoverHelp();
        PreviewKeyDown += (_, _) => HideHoverHelp();
        PreviewMouseWheel += (_, _) => HideHoverHelp();
        Closed += (_, _) => HideHoverHelp();
    }

    /// <summary>
    /// Gives one element the same move, press and leave behaviour as the class handlers, but bound
    /// directly to this window instance rather than found through MainWindow.
    /// </summary>
    private void AttachHoverSurface(FrameworkElement element)
    {
        element.AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler((_, e) =>
            TrackHover(e.OriginalSource as DependencyObject)), true);
        element.PreviewMouseDown += (_, _) => HideHoverHelp();
        element.MouseLeave += (_, _) => HideHoverHelp();
    }

    /// <summary>
    /// Visuals use the visual parent and fall back to the logical Parent when that is null, as for
    /// the root of popup content. Other elements, such as a Run inside a TextBlock, are not Visuals
    /// and so climb through the logical tree to their host.
    /// </summary>
    internal static DependencyObject? HoverParent(DependencyObject source)
    {
        if (source is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
        {
            return VisualTreeHelper.GetParent(source) ?? (source as FrameworkElement)?.Parent;
        }
        return LogicalTreeHelper.GetParent(source);
    }

    private void TrackHover(DependencyObject? source)
    {
        // Nothing is tracked while help is switched off or the window is closing or closed. An
        // existing card is left for the hide paths to clear.
        if (!_hoverHelpEnabled || _closing || _closed) return;
        FrameworkElement? candidate = null;
        FrameworkElement? exact = null;
        HoverDescription? exactDescription = null;
        DependencyObject? current = source;
        while (current is not null)
        {
            if (current is FrameworkElement visual)
            {
                // An attached HoverDescription ends the walk at once and outranks any recognised
                // control found lower down. This check runs before the template-part skip, so a
                // template part that carries one is still used.
                if (visual.GetValue(HoverDescriptionProperty) is HoverDescription explicitDescription)
                {
                    exact = visual;
                    exactDescription = explicitDescription;
                    break;
                }

                // Elements created by a control template are skipped in favour of the control that
                // owns them. ComboBoxItem and DataGridCell are kept as targets even when they have
                // a templated parent.
                var templatedPart = visual.TemplatedParent is not null && visual is not ComboBoxItem and not DataGridCell;
                if (templatedPart) { current = HoverParent(current); continue; }
                if (visual is ButtonBase or MenuItem or TextBox or PasswordBox or ComboBox or ComboBoxItem
                    or Slider or DataGridCell or ScrollBar or Thumb or ListBoxItem or Expander)
                {
                    // The innermost recognised control becomes the fallback target. A string
                    // tooltip on that control, or on any recognised ancestor reached later,
                    // becomes the exact target with that tooltip as its body.
                    if (candidate is null) candidate = visual;
                    if (visual.ToolTip is string tooltip && !string.IsNullOrWhiteSpace(tooltip))
                    {
                        exact = visual;
                        exactDescription = new HoverDescription(ControlTitle(visual), tooltip);
                        break;
                    }
                    // The walk stops at these controls, so for example a button does not take a
                    // description from a list item around it. ComboBoxItem, ScrollBar, Thumb,
                    // ListBoxItem and Expander let the walk continue upward to find a tooltip or
                    // an explicit description.
                    if (visual is ButtonBase or MenuItem or TextBox or PasswordBox or ComboBox or Slider or DataGridCell) break;
                }
            }
            current = HoverParent(current);
        }
        var target = exact ?? candidate;
        // Staying on the same target keeps the running timer, so moving within one control does
        // not restart the delay or rebuild a card that is already showing.
        if (ReferenceEquals(target, _hoverTarget)) return;
        HideHoverHelp();
        if (target is null) return;
        _hoverTarget = target;
        // The description is resolved when the target is chosen, not when the card appears.
        _hoverDescription = exactDescription ?? DescribeControl(target);
        _hoverTimer.Start();
    }

    private void ShowHoverHelp()
    {
        _hoverTimer.Stop();
        // The timer may fire after things have changed. The card is skipped if the target has
        // unloaded, the pointer is no longer over it, or a combo box has its dropdown open, which
        // the card would overlap.
        if (!_hoverHelpEnabled || _hoverTarget is not { IsLoaded: true } target
            || !target.IsMouseOver
            || target is ComboBox { IsDropDownOpen: true }
            || _hoverDescription is not { } description) return;

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = description.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 5),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = description.Body,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 17
        });

        var card = Card(panel, new Thickness(0));
        card.MaxWidth = 295;
        card.Padding = new Thickness(11, 8, 11, 9);
        // The card and the popup are both non-interactive, so the card cannot receive mouse input
        // itself.
        card.IsHitTestVisible = false;
        // The target may be in a window other than this one, such as a dialog. Positions are then
        // measured against that window's content, or against the window itself when its content is
        // not a FrameworkElement.
        var owner = Window.GetWindow(target) ?? this;
        var ownerSurface = owner.Content as FrameworkElement ?? owner;
        // PointToScreen and PointFromScreen need both elements to be connected to a presentation
        // source. The catch covers a disconnect between this check and the conversion.
        if (PresentationSource.FromVisual(target) is null || PresentationSource.FromVisual(ownerSurface) is null) return;
        Point local;
        try
        {
            // Converts the pointer from target coordinates to screen coordinates, then into the
            // surface's coordinates.
            local = ownerSurface.PointFromScreen(target.PointToScreen(Mouse.GetPosition(target)));
        }
        catch (InvalidOperationException)
        {
            return;
        }
        // The card is measured at its 295 maximum width with unbounded height, so its size is
        // known before it is positioned.
        card.Measure(new Size(295, double.PositiveInfinity));
        var width = card.DesiredSize.Width;
        var height = card.DesiredSize.Height;
        // The card is placed 15 right and 19 below the pointer when it fits within a 6 margin;
        // otherwise it flips to the other side. Example: surface width 800, pointer X 700, card
        // width 250 gives 700+15+250=965, which exceeds 794, so X becomes 700-250-12=438.
        var x = local.X + 15 + width <= ownerSurface.ActualWidth - 6 ? local.X + 15 : local.X - width - 12;
        var y = local.Y + 19 + height <= ownerSurface.ActualHeight - 6 ? local.Y + 19 : local.Y - height - 12;
        // The offsets are relative to the surface's top-left corner. Math.Clamp throws when min
        // exceeds max, so Math.Max keeps the upper bound at least 4. Example: a 250-wide card on a
        // 200-wide surface clamps to 4 rather than to -54.
        _hoverPopup = new Popup
        {
            Child = card,
            PlacementTarget = ownerSurface,
            Placement = PlacementMode.RelativePoint,
            HorizontalOffset = Math.Clamp(x, 4, Math.Max(4, ownerSurface.ActualWidth - width - 4)),
            VerticalOffset = Math.Clamp(y, 4, Math.Max(4, ownerSurface.ActualHeight - height - 4)),
            AllowsTransparency = true,
            StaysOpen = true,
            IsHitTestVisible = false,
            Focusable = false
        };
        // StaysOpen is true, so outside clicks do not close the popup; it stays open until
        // HideHoverHelp closes it.
        _hoverPopup.IsOpen = true;
    }

    /// <summary>
    /// Every step tolerates nothing being shown, so this is called freely from all input and window
    /// events. Clearing _hoverTarget means the next TrackHover on the same control arms the timer
    /// again.
    /// </summary>
    private void HideHoverHelp()
    {
        _hoverTimer.Stop();
        if (_hoverPopup is not null) _hoverPopup.IsOpen = false;
        _hoverPopup = null;
        _hoverTarget = null;
        _hoverDescription = null;
    }

    /// <summary>
    /// The title is taken in this order: automation name, then Header, then string Content or a
    /// theme option's Name, then a string Tag. HeaderedContentControl is tested before
    /// ContentControl because it derives from it, so an Expander uses its header. The result is
    /// trimmed of leading '＋', '▶' and spaces and trailing '▾' and spaces; for example "▶ Run"
    /// becomes "Run", which then matches the texts in DescribeControl.
    /// </summary>
    private static string ControlTitle(FrameworkElement control)
    {
        var title = AutomationProperties.GetName(control);
        if (string.IsNullOrWhiteSpace(title))
        {
            title = control is HeaderedContentControl headered ? headered.Header?.ToString()
                : control is HeaderedItemsControl headeredItems ? headeredItems.Header?.ToString()
                : control is ContentControl content ? content.Content switch
                {
                    string text => text,
                    NativeDesign.ThemeOption theme => theme.Name,
                    _ => control.Tag as string
                }
                : control.Tag as string;
        }
        return string.IsNullOrWhiteSpace(title) ? control switch
        {
            PasswordBox => "Protected input",
            TextBox => "Text field",
            ComboBox => "Options",
            DataGridCell => "Variable cell",
            DataGrid => "Variables",
            ScrollBar => "Scroll",
            GridSplitter => "Resize panel",
            Slider => "Adjust value",
            _ => "Station control"
        } : title.Trim().TrimStart('＋', '▶', ' ').TrimEnd('▾', ' ');
    }

    /// <summary>
    /// An automation help text wins outright. Otherwise the cleaned title selects a fixed body,
    /// then the Expand and Collapse prefixes are tried, then a body keyed by control type. String
    /// patterns match exactly and are case-sensitive, so "Stop (F6)" and "Stop" get different
    /// texts.
    /// </summary>
    private static HoverDescription DescribeControl(FrameworkElement control)
    {
        var title = ControlTitle(control);
        var explicitHelp = AutomationProperties.GetHelpText(control);
        if (!string.IsNullOrWhiteSpace(explicitHelp)) return new HoverDescription(title, explicitHelp);

        var body = title switch
        {
            "Home" or "Back to Home" => "Return to your project library and run history.",
            "Play" or "Run" => "Run the workflow as it is currently configured.",
            "Pause" => "Pause execution after the current activity.",
            "Continue" => "Resume execution from the current pause.",
            "Step" => "Execute one activity, then pause again.",
            "Stop" or "Stop run" or "Square" => "Cancel the active workflow.",
            "Stop (F6)" => "Stop capturing actions and return to the editor.",
            "Stop & Save" => "Stop recording and save this workflow to Projects.",
            "Record" or "Record here" or "Record in existing project" or "Record after this step" => "Capture actions for this project. Use F5 to pause and F6 to stop.",
            "Start Recording" or "Record new task" => "Capture mouse and keyboard actions as workflow steps.",
            "Stop Recording" => "Finish recording and review the captured steps.",
            "Resume (F5)" or "Pause (F5)" => "Pause or resume capture without adding an activity.",
            "Enter text" or "Use this text" => "Use an entire phrase as one Type Text activity.",
            "New project" => "Create an empty project with a date/time name.",
            "Edit" or "Continue editing" => "Open this project's workflow editor.",
            "Duplicate" or "Duplicate project" => "Create a separate copy of the workflow.",
            "Delete" => "Choose whether to archive or permanently remove the project.",
            "Move to archive" => "Keep the project file but hide it from the active library.",
            "Delete permanently" => "Remove this project file permanently.",
            "Export" or "Save workflow" => "Write a portable copy of this workflow to a file.",
            "Save to automations" => "Save this project in the local library.",
            "Import" or "Open workflow" => "Bring a saved workflow file into this workspace.",
            "Import group" or "Export group" => "Transfer a visual group and its activities between projects.",
            "Repeat" => "Run the workflow snapshot from this history entry.",
            "Open in Bridge" => "Open the saved workflow snapshot in the Bridge workspace.",
            "Scheduler" or "Open Scheduler" => "Manage saved projects that run at planned times.",
            "New schedule" or "Save schedule" => "Choose a saved project and its next run time or recurrence.",
            "Keep PC awake" => "Keep the Windows session awake while schedules are enabled.",
            "Enable" => "Allow this schedule or activity to run again.",
            "Disable" => "Prevent this schedule or activity from running without removing it.",
            "Remove" => "Remove this entry from the current list.",
            "Choose start" or "Choose end" or "Choose target" => "Point to the control or position for this step, then confirm it.",
            "Show target" => "Highlight the saved target without running this step.",
            "Choose variable type" => "Select the kind of value this variable can hold.",
            "Insert variable" => "Insert a project variable at the caret in this field.",
            "Send key" => "Add a key command such as Enter, Tab or Page Down.",
            "Click" => "Add a mouse click step and then choose its target.",
            "Type" => "Add a step to enter text or a variable into a field.",
            "Wait" => "Add a timed pause between workflow steps.",
            "Search automations" => "Filter the project list by name.",
            "Search activities" => "Filter the activity catalog by name, category or type.",
            "Settings" => "Change editor, theme, recording and execution preferences.",
            "Timer" => "Adjust pauses between workflow steps.",
            "Menu" => "Choose how much detail to show in the workflow.",
            "MoreVertical" => "Open more commands for this workspace or activity.",
            "Star" => "Add or remove the activity from your Favorites.",
            "Move down" or "Move up" => "Change the selected activity's execution order.",
            "Combine typed text" => "Combine consecutive Type Text steps that target the same field.",
            "Delete selected activities" => "Remove the selected steps from this workflow.",
            "Group activities (Ctrl+G)" => "Organize selected steps visually without changing execution order.",
            "Execution & logs" => "Inspect what ran and any errors.",
            "Cancel" or "Ignore" => "Leave this dialog without applying the proposed change.",
            "Save" or "Apply" => "Apply the values or choices shown in this panel.",
            "Close" => "Close the current window or panel.",
            "Submit" => "Send this response and resume the paused workflow.",
            _ when title.StartsWith("Expand", StringComparison.Ordinal) => "Reveal extra details.",
            _ when title.StartsWith("Collapse", StringComparison.Ordinal) => "Hide extra details.",
            _ => control switch
            {
                PasswordBox => "Enter a value that is hidden while typing.",
                TextBox => "Edit the value used by the current form or activity.",
                ComboBox => "Open the menu and choose one of the supported options.",
                ComboBoxItem => "Select this option.",
                CheckBox => "Turn this setting on or off.",
                Slider => "Drag to adjust the value within its allowed range.",
                ScrollBar or Thumb => "Drag to see more content or adjust the panel size.",
                DataGridCell => "Select the cell to inspect or edit the variable value.",
                MenuItem => "Choose this command for the current item.",
                _ => "Use this control in the current Station panel."
            }
        };
        return new HoverDescription(title, body);
    }

    /// <summary>
    /// Maps a field key to fixed help text. Unknown keys fall back to text built from the title and
    /// control type; for example, a CheckBox titled "Retry" gives "Enable or disable Retry for this
    /// activity."
    /// </summary>
    private static string FieldHoverHelp(string key, string title, FrameworkElement control) => key switch
    {
        "selector" or "selectorParts" => "The saved details Station uses to locate this control. Prefer Choose target to recapture it.",
        "selectorEngine" => "Choose how Station locates the target: Windows UI Automation, coordinates, or an available activity-specific method.",
        "windowTitle" => "Limit the target to a window with this title or pattern.",
        "saveToVariable" or "outputVariable" or "outputVar" => "Name the variable that will receive this step's result.",
        "timeoutMs" or "timeout" => "Set how long this activity waits for its condition before it reports a timeout.",
        "duration" => "Set how long the action lasts, in milliseconds.",
        "delayBefore" => "Wait this many milliseconds before acting.",
        "delayAfter" => "Wait this many milliseconds after acting.",
        "continueOnError" => "If this step fails, continue with the next step instead of stopping the run.",
        "breakpoint" => "Pause before running this activity so you can inspect or step through the workflow.",
        "allowCoordinateFallback" => "If the selector has no unique match, allow the recorded coordinates as a fallback when supported.",
        "x" or "y" => "The saved screen coordinate for the target or coordinate fallback.",
        "keys" => "Enter a key or a combination such as Enter, PageDown or Ctrl+S.",
        _ when control is CheckBox => "Enable or disable " + title + " for this activity.",
        _ when control is ComboBox => "Choose the " + title + " option used by this activity.",
        _ => "Set " + title + " for this activity."
    };

    private Button ThemeButton()
    {
        // The theme is read once when the button is built, and the icon and automation name
        // describe switching to the other palette.
        var light = NativeDesign.GetTheme(_themeKey).Light;
        var themeButton = IconAction(light ? "Moon" : "Sun", null, ToggleTheme);
        AutomationProperties.SetName(themeButton, light ? "Switch to dark theme" : "Switch to light theme");
        return MarkHelp(themeButton, "Light / dark theme", "Switch between your preferred light and dark palettes. Choose more themes in Settings.");
    }

    private ToggleButton HoverHelpButton()
    {
        var button = new ToggleButton
        {
            Content = "?", IsChecked = _hoverHelpEnabled, Width = 34, Height = 34,
            FontWeight = FontWeights.Bold, FontSize = 16,
            Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center
        };

        // Resource references let the brushes follow theme resource changes. Enabled help uses the
        // accent colours.
        button.SetResourceReference(Control.ForegroundProperty, _hoverHelpEnabled ? "AccentText" : "Text");
        button.SetResourceReference(Control.BackgroundProperty, _hoverHelpEnabled ? "Accent" : "Surface");
        button.SetResourceReference(Control.BorderBrushProperty, "Border");
        AutomationProperties.SetName(button, "Hover help");
        button.Click += (_, _) =>
        {
            // ToggleButton flips IsChecked before Click is raised, so this reads the new state.
            // Any open card is hidden at once, the colours are updated, and saving the preference
            // is passed to Guard.
            _hoverHelpEnabled = button.IsChecked == true;
            HideHoverHelp();
            button.SetResourceReference(Control.ForegroundProperty, _hoverHelpEnabled ? "AccentText" : "Text");
            button.SetResourceReference(Control.BackgroundProperty, _hoverHelpEnabled ? "Accent" : "Surface");
            Guard(SaveUiPreferencesAsync);
        };
        return MarkHelp(button, "Hover help", "Turn help on or off. With help on, pause the pointer for 1.5 seconds to see what a control or activity does.");
    }
}
