/*
 * Builds the window's settings-related UI: a modal text composer used while recording, help icons
 * with hover and pinned popups, the Settings dialog, the pacing popup, and the inspector and
 * variable docks. Popups share one `_activePopup` slot, so opening one closes the previous one.
 * The preference fields edited here are written together by `SaveUiPreferencesAsync`, which a
 * semaphore serializes so that saves triggered from several places cannot interleave. Workflow
 * edits change `_document` in place and then call `Changed` and the render methods to refresh the
 * views.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Timers;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// Returns at once unless recording is active and no composer is already open, so a second
    /// trigger cannot stack dialogs. `result` stays null unless the user confirms non-empty text,
    /// and the finally block runs on every exit path.
    /// </summary>
    async Task ComposeRecordedTextAsync()
    {
        if (!_recording || _textComposerOpen) return;
        _textComposerOpen = true;
        string? result = null;
        try
        {
            // Hides the floating recording toolbar so it does not sit over the topmost dialog; the
            // finally block shows it again.
            _recordingToolbar?.Hide();
            StackPanel panel = new()
            {
                Margin = new(18)
            };
            panel.Children.Add(Label("Record one text step", 18));
            panel.Children.Add(Label("Station types this into the field you were working in and records it as one Type Text activity.", 12, true));
            TextBox input = new()
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 130,
                MaxLength = 100000,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            panel.Children.Add(input);
            Window dialog = new()
            {
                Title = "Enter text",
                Width = 480,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true,
                Content = panel,
                Style = (Style)FindResource(typeof(Window))
            };
            Button useText = Action("Use this text", () =>
            {
                // Empty text leaves the dialog open, so confirming always returns at least one
                // character.
                if (input.Text.Length == 0) return;
                result = input.Text;
                dialog.DialogResult = true;
            }, true);
            Button cancel = Action("Cancel", () => dialog.DialogResult = false);
            cancel.IsCancel = true;
            panel.Children.Add(Row(useText, cancel));
            dialog.Loaded += (_, _) => input.Focus();
            dialog.ShowDialog();
        }
        finally
        {
            _lastRecordedTimestamp = null; _textComposerOpen = false;
            // The text is sent only if recording is still on. It is sent even after Cancel, in
            // which case `text` is null.
            if (_recording)
            {
                // Minimizes the window before sending so that focus can return to the application
                // the user was recording in.
                WindowState = WindowState.Minimized;
                if (!_hideToolbarThisSession) ShowRecordingToolbar();
                // Awaiting an empty delegate at ApplicationIdle priority lets queued
                // higher-priority dispatcher work, such as the minimize and toolbar display,
                // finish before the send.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                await _runtime.SendAsync("submit_recording_text", new { text = result });
            }
        }
    }

    /// <summary>
    /// Does nothing while busy, while recording, or without a selection scope.
    /// `RecordedTextTools.Combine` merges the selected ids into one item, and the selection is then
    /// reduced to that item's id alone.
    /// </summary>
    void CombineTypedText()
    {
        if (_busy || _recording || _selectionScope is null) return;
        _selected = RecordedTextTools.Combine(_selectionScope, _selectedIds);
        _selectedIds.Clear();
        _selectedIds.Add(_selected["id"].ToString());
        Changed(); RenderWorkflow(); RenderProperties();
    }

    string EditingView => WorkspaceSwitch.ResolveEditingView(_defaultEditor, _lastEditor);
    void RememberEditor(string mode)
    {
        // Only "lite" or "pro" is remembered. Any other value, or the mode already stored, skips
        // the save.
        if (mode is not ("lite" or "pro") || mode == _lastEditor) return;
        _lastEditor = mode;
        Guard(SaveUiPreferencesAsync);
    }

    /// <summary>
    /// Hovering shows the explanation after 1.5 s for up to 12 s. Clicking disables that tooltip
    /// and opens a pinned popup with the same text instead, and the tooltip is re-enabled when the
    /// popup closes.
    /// </summary>
    Button HelpIcon(string icon, string title, string explanation)
    {
        TextBlock hoverText = new()
        {
            Text = explanation,
            MaxWidth = 280,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new("Arial"),
            FontSize = 12,
            LineHeight = 17
        };
        // The action is empty because the `Click` handler below supplies the behaviour; the
        // content is then replaced with a smaller accent-coloured icon.
        Button button = IconAction(icon, null, () => { }, false);
        button.Width = 22; button.Height = 22; button.Padding = new(3);
        button.Margin = new(0, 0, 5, 0);
        button.BorderThickness = new(0);
        button.Content = NativeDesign.Icon(icon, 14, (Brush)FindResource("Accent"));
        AutomationProperties.SetName(button, title + " help");
        MarkHelp(button, title, explanation);
        button.ToolTip = new ToolTip { Content = hoverText }; ToolTipService.SetInitialShowDelay(button, 1500); ToolTipService.SetBetweenShowDelay(button, 0); ToolTipService.SetShowDuration(button, 12000);
        button.Click += (_, _) =>
        {
            // A single point opens either the native ToolTip or this pinned panel.
            // That keeps focus mode to one explanation and one dismissal.
            ToolTipService.SetIsEnabled(button, false);
            TextBlock content = new()
            {
                Text = explanation,
                MaxWidth = 280,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new("Arial"),
                FontSize = 12,
                LineHeight = 17
            };
            Popup popup = CreatePopup(button, content);
            popup.Closed += (_, _) => ToolTipService.SetIsEnabled(button, true);
            popup.IsOpen = true;
        };
        return button;
    }

    StackPanel PanelHeading(string icon, string title, string explanation) =>
        Row(HelpIcon(icon, title, explanation), new TextBlock
        { Text = title, FontSize = 14, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });

    /// <summary>
    /// Wraps the content in a themed border and anchors the popup below `anchor`. The popup closes
    /// on an outside click (`StaysOpen` false) or on Escape.
    /// </summary>
    Popup CreatePopup(UIElement anchor, UIElement content)
    {
        Border surface = new()
        {
            CornerRadius = new(9),
            Padding = new(14),
            BorderThickness = new(1),
            Child = content
        };
        surface.SetResourceReference(BackgroundProperty, "Surface");
        surface.SetResourceReference(Border.BorderBrushProperty, "Border");
        surface.SetValue(TextElement.FontFamilyProperty, new FontFamily("Arial"));
        Popup popup = new()
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 6,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = surface
        };
        // Measures with unlimited space so that `DesiredSize` is known before the popup has ever
        // been shown; the offset below needs it.
        surface.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        double origin = anchor.TranslatePoint(new(), this).X;
        // Keeps the popup at least 8 px inside both window edges, measured from the anchor's left
        // edge. If the popup is wider than the window allows, the upper bound falls back to the
        // lower one, so left alignment wins and `Math.Clamp` never gets min greater than max. For
        // example, with origin 300, window 600 and surface 400, the range is -292 to -108, so the
        // offset is -108 and the popup spans 192 to 592.
        popup.HorizontalOffset = Math.Clamp(0, 8 - origin, Math.Max(8 - origin, ActualWidth - surface.DesiredSize.Width - origin - 8));
        // Allows only one popup at a time: any open one closes before this one is stored.
        if (_activePopup?.IsOpen == true) _activePopup.IsOpen = false;
        _activePopup = popup;
        AttachHoverSurface(surface);
        popup.Closed += (_, _) => HideHoverHelp();
        surface.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            popup.IsOpen = false; e.Handled = true;
        };
        return popup;
    }

    /// <summary>
    /// Waits on the gate so concurrent callers, such as the splitter, editor switches and Settings,
    /// write one after another. Every preference is rewritten in a single atomic save each time,
    /// and a null dock height is stored as 220.
    /// </summary>
    async Task SaveUiPreferencesAsync()
    {
        await _uiPreferencesGate.WaitAsync();
        try
        {
            await WorkspaceStore.SaveAtomicAsync(Path.Combine(_store.Profile, "ui-settings.json"), new JsonObject
            {
                ["showRecordingToolbar"] = _showRecordingToolbar,
                ["minimumStepGapMs"] = _minimumStepGap,
                ["maxGroupDepth"] = _maxGroupDepth,
                ["variablesPanelHeight"] = _variablesPaneHeight,
                ["variablesExpanded"] = _variablesExpanded,
                ["rightPanelHeight"] = _runtimeDockHeight ?? 220,
                ["defaultEditor"] = _defaultEditor,
                ["lastEditor"] = _lastEditor,
                ["theme"] = _themeKey,
                ["darkTheme"] = _darkTheme,
                ["lightTheme"] = _lightTheme,
                ["hoverHelp"] = _hoverHelpEnabled
            });
        }
        finally { _uiPreferencesGate.Release(); }
    }

    void ApplyTheme(string key)
    {
        // Stores the resolved `selected.Key` rather than the argument. It also records it as the
        // last light or last dark palette, depending on its kind, before applying it and
        // re-rendering.
        NativeDesign.ThemeOption selected = NativeDesign.GetTheme(key);
        _themeKey = selected.Key;
        if (selected.Light) _lightTheme = selected.Key; else _darkTheme = selected.Key;
        NativeDesign.Theme(selected.Key);
        Render();
    }

    /// <summary>
    /// Opens a modal dialog whose controls start from the current fields. Nothing is applied until
    /// Save, and Save validates both numbers before any field is changed.
    /// </summary>
    void Settings()
    {
        StackPanel panel = new() { Margin = new(24) };
        panel.Children.Add(Label("Settings", 22));
        panel.Children.Add(Label($"EvdeTix Station {typeof(NativeWindow).Assembly.GetName().Version?.ToString(3)} · Local workspace", 14));
        panel.Children.Add(Label("Default editing screen", 12, true));
        ComboBox editMode = new()
        {
            ItemsSource = new[] { "Lite", "Advanced", "Last used" },
            SelectedIndex = _defaultEditor switch { "pro" => 1, "last" => 2, _ => 0 },
            Margin = new(0, 0, 0, 10)
        };
        editMode = MarkHelp(editMode, "Default editing screen", "Choose which editor opens from Home. Last used remembers your most recent Lite or Advanced workspace.");
        panel.Children.Add(editMode);
        panel.Children.Add(Label("Theme", 12, true));
        ComboBox theme = new()
        {
            ItemsSource = NativeDesign.Themes,
            DisplayMemberPath = nameof(NativeDesign.ThemeOption.Name),
            SelectedItem = NativeDesign.GetTheme(_themeKey),
            Margin = new(0, 0, 0, 10)
        };
        theme = MarkHelp(theme, "Theme", "Choose a color palette. The sun/moon shortcut switches between your last light and dark palettes.");
        panel.Children.Add(theme);
        panel.Children.Add(Label("Minimum pause between steps (ms)", 12, true));
        TextBox gapInput = MarkHelp(new TextBox { Text = _minimumStepGap.ToString() }, "Minimum pause", "Set the minimum gap between workflow actions (0–60,000 ms).");
        panel.Children.Add(gapInput);
        TextBlock warning = Label("0 ms may make desktop automation less stable.", 12, true);
        warning.Foreground = Brushes.DarkOrange;
        warning.Visibility = _minimumStepGap == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only text that is exactly "0" after trimming shows the warning; "00" parses to 0 on Save
        // but does not show it.
        gapInput.TextChanged += (_, _) => warning.Visibility = gapInput.Text.Trim() == "0" ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(warning);
        panel.Children.Add(Label("Maximum visual group depth", 12, true));
        TextBox depthInput = new() { Text = _maxGroupDepth.ToString() };
        panel.Children.Add(depthInput);
        panel.Children.Add(Label("Default: 3 levels. Supported range: 1–20.", 12, true));
        CheckBox toolbar = new()
        {
            Content = "Show floating recording toolbar",
            IsChecked = _showRecordingToolbar
        };
        panel.Children.Add(toolbar);
        panel.Children.Add(Label("F5 pauses or resumes. F6 stops, even with the toolbar hidden.", 12, true));
        Window dialog = new()
        {
            Owner = this,
            Title = "Station settings",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MaxHeight = SystemParameters.WorkArea.Height,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        panel.Children.Add(AsyncAction("Save", async () =>
        {
            // The gap must be a whole number from 0 to 60000 and the depth from 1 to 20. A failure
            // throws before anything is assigned, so a bad entry leaves every setting unchanged.
            if (!int.TryParse(gapInput.Text, out int gap) || gap is < 0 or > 60000) throw new ArgumentException("Minimum gap must be from 0 to 60000 ms.");
            if (!int.TryParse(depthInput.Text, out int depth) || depth is < 1 or > 20) throw new ArgumentException("Group depth must be from 1 to 20.");
            _showRecordingToolbar = toolbar.IsChecked == true;
            _minimumStepGap = gap; _maxGroupDepth = depth;
            _defaultEditor = editMode.SelectedIndex switch { 1 => "pro", 2 => "last", _ => "lite" };
            // The theme is applied immediately, before the save, and the dialog closes only after
            // the save completes.
            if (theme.SelectedItem is NativeDesign.ThemeOption selectedTheme) ApplyTheme(selectedTheme.Key);
            await SaveUiPreferencesAsync(); dialog.Close();
        }, true));
        panel.Children.Add(Label("Offline OCR is a separately installed module.", 12, true));
        dialog.ShowDialog();
    }

    /// <summary>
    /// Works as a toggle: a second call closes the open popup. It opens nothing without a timing
    /// button, or while busy or recording.
    /// </summary>
    void Timing()
    {
        if (_timingPopup?.IsOpen == true) { _timingPopup.IsOpen = false; return; }
        if (_timingButton is null || _busy || _recording) return;
        StackPanel panel = new() { Width = 292 };
        panel.Children.Add(PanelHeading("Timer", "Pauses between steps", "Adjust pacing without changing element timeouts. The minimum gap is a global setting."));
        (int pauses, double currentMs) = WorkflowTiming.Summary((JsonArray)_document["activities"], false);
        TextBlock summary = Label($"{pauses} pauses · {currentMs:N0} ms total", 12, true);
        panel.Children.Add(summary);
        CheckBox waits = new CheckBox { Content = "Include explicit Wait activities", IsChecked = false, FontSize = 12 };
        panel.Children.Add(waits);
        TextBlock percent = Label("Keep 100% of existing pauses");
        panel.Children.Add(percent);
        Slider slider = new() { Minimum = 0, Maximum = 100, Value = 100, TickFrequency = 5, IsSnapToTickEnabled = true, Margin = new(0, 4, 0, 8) };
        void UpdatePercent()
        {
            percent.Text = $"Keep {slider.Value:0}% of existing pauses";
        }
        slider.ValueChanged += (_, _) => UpdatePercent();
        panel.Children.Add(slider);
        Button apply = Action("Apply proportional reduction", () =>
        {
            // Some slider values require the user to confirm with OK; any other answer cancels
            // without changes.
            if (WorkflowTiming.RequiresCautionConfirmation(slider.Value) && MessageBox.Show(this, WorkflowTiming.CautionConfirmationText, "Scale pacing pauses", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            // An unchecked box leaves Wait activities out. The minimum gap is applied at run time.
            Status($"Scaled {WorkflowTiming.Summary((JsonArray)_document["activities"], waits.IsChecked == true).Count} pauses"); WorkflowTiming.Change((JsonArray)_document["activities"], "scale", slider.Value, waits.IsChecked == true);
            Changed(); RenderWorkflow(); RenderProperties();
        }, true);
        panel.Children.Add(apply);
        // Explicit Wait activities are intentional stability controls. Keep
        // them outside the default scale/uniform operations unless the user
        // opts in, so the result matches the labelled count.
        waits.Click += (_, _) =>
        {
            (int count, double ms) = WorkflowTiming.Summary((JsonArray)_document["activities"], waits.IsChecked == true);
            summary.Text = $"{count} pauses · {ms:N0} ms total";
        };
        UpdatePercent();
        panel.Children.Add(Label("Set existing pauses to one value (ms)", 12, true));
        TextBox uniform = new() { Text = "100", Margin = new(0, 4, 0, 8) };
        panel.Children.Add(uniform);
        panel.Children.Add(Action("Set all pauses", () =>
        {
            // Zero is accepted, and so is any positive whole number. Negative or non-numeric input
            // throws before the status update or any change.
            if (!int.TryParse(uniform.Text, out int value) || value < 0) throw new ArgumentException("Pause must be zero or a positive whole number.");
            Status($"Updated {WorkflowTiming.Summary((JsonArray)_document["activities"], waits.IsChecked == true).Count} pauses"); WorkflowTiming.Change((JsonArray)_document["activities"], "uniform", value, waits.IsChecked == true);
            Changed(); RenderWorkflow(); RenderProperties();
        }));
        // "remove" passes 0 as its value and honours the same Wait checkbox as the other
        // operations.
        panel.Children.Add(Action("Remove pauses", () => { Status($"Updated {WorkflowTiming.Summary((JsonArray)_document["activities"], waits.IsChecked == true).Count} pauses"); WorkflowTiming.Change((JsonArray)_document["activities"], "remove", 0, waits.IsChecked == true); Changed(); RenderWorkflow(); RenderProperties(); }));
        panel.Children.Add(Label($"Minimum gap stays at {_minimumStepGap} ms. Change it in Settings.", 12, true));
        // These loops style only direct children of `panel`. The heading row's contents, the
        // checkbox, the slider and the text box are left as they are.
        foreach (Button button in panel.Children.OfType<Button>()) { button.FontSize = 12; button.Height = 32; button.Margin = new(0, 5, 0, 5); button.Padding = new(10, 5, 10, 5); }
        foreach (TextBlock text in panel.Children.OfType<TextBlock>()) text.Margin = new(0, 7, 0, 4);
        _timingPopup = CreatePopup(_timingButton, panel);
        _timingPopup.IsOpen = true;
    }

    /// <summary>
    /// The heading is docked to the top, and the scroll viewer, added last, fills the remaining
    /// space with the shared `_properties` content.
    /// </summary>
    UIElement BuildInspector()
    {
        DockPanel panel = new();
        StackPanel heading = PanelHeading("Settings", "Properties", "Configure the selected activity: target, inputs and timeouts.");
        heading.Margin = new(12, 8, 12, 0);
        DockPanel.SetDock(heading, Dock.Top);
        panel.Children.Add(heading);
        panel.Children.Add(new ScrollViewer { Content = _properties, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return panel;
    }

    /// <summary>
    /// When collapsed, the frame is 34 px high and holds only the header, with no variables pane.
    /// When expanded, it uses the saved `_variablesPaneHeight`.
    /// </summary>
    UIElement BuildVariableDock()
    {
        DockPanel dock = new();
        StackPanel actions = Row();
        Button add = IconAction("Plus", null, AddProjectVariable, false, true);
        actions.Children.Add(add);
        actions.Children.Add(IconAction(_variablesExpanded ? "ChevronDown" : "ChevronUp", null, () =>
        {
            // Re-renders so that the dock is rebuilt with the new state and chevron, then persists
            // the new state.
            _variablesExpanded = !_variablesExpanded; Render(); Guard(SaveUiPreferencesAsync);
        }));
        DockPanel header = new();
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        header.Children.Add(PanelHeading("Braces", "Variables", "Edit names, types and values directly. Select rows using the grip to copy, disable or delete."));
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        if (_variablesExpanded) dock.Children.Add(BuildVariablesPane());
        Border frame = new()
        {
            Height = _variablesExpanded ? _variablesPaneHeight : 34,
            BorderThickness = new(0, 1, 0, 0),
            Child = dock
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "Border");
        Thumb splitter = new() { Height = 4, Cursor = Cursors.SizeNS };
        // Keep the top divider visible instead of making it transparent; the
        // splitter is only hot in its 4px hit area.
        FrameworkElementFactory splitterVisual = new(typeof(Border));
        splitterVisual.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        splitterVisual.SetResourceReference(Border.BorderBrushProperty, "Border");
        splitterVisual.SetValue(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0));
        splitter.Template = new(typeof(Thumb)) { VisualTree = splitterVisual };
        splitter.DragDelta += (_, e) => {
            // Dragging the splitter has no effect while the pane is collapsed.
            if (!_variablesExpanded) return;
            // Subtracts the change because dragging upward, which is negative, grows the pane. The
            // height is kept between 70 and the smaller of 640 and the body height minus 140,
            // never below 70. With a 500 px body the cap is 360, so 300 px dragged up by 100
            // becomes 360.
            _variablesPaneHeight = Math.Clamp(_variablesPaneHeight - e.VerticalChange, 70,
                Math.Max(70, Math.Min(640, _body.ActualHeight - 140)));
            frame.Height = _variablesPaneHeight;
        };
        // Saves once when the drag ends instead of on every delta.
        splitter.DragCompleted += (_, _) => Guard(SaveUiPreferencesAsync);
        DockPanel.SetDock(splitter, Dock.Top);
        // Inserting at index 0 makes the splitter the first top-docked child, so it sits above the
        // header.
        dock.Children.Insert(0, splitter);
        return frame;
    }

    /// <summary>
    /// Picks the first free name `variableN`, compared case-insensitively. If "variable1" and
    /// "Variable2" exist, the new variable is "variable3". It gets a fresh 32-digit hex id and an
    /// empty string value, and the pane is expanded so that the new row is visible.
    /// </summary>
    void AddProjectVariable()
    {
        JsonArray variables = (JsonArray)_document["variables"];
        int ordinal = 1;
        while (variables.OfType<JsonObject>().Any(v => string.Equals(v["name"]?.ToString(), $"variable{ordinal}", StringComparison.OrdinalIgnoreCase))) ordinal++;
        variables.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = $"variable{ordinal}", ["type"] = "string", ["value"] = "" });
        _variablesExpanded = true;
        Changed(); Render();
    }
}
