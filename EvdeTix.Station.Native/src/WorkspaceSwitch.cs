/*
 * Builds a row with a Lite label, a small toggle button, an Advanced label and, outside Lite, a
 * Bridge button, styled from the mode string given at construction. Clicks never restyle the
 * control; they raise ModeChanged with the mode computed by the static helpers, so the owner has
 * to build a switch for the new mode. Colours come through resource references and follow the
 * current theme resources.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvdeTix.Station.Native;

/// <summary>32x18 Lite/Advanced switch plus separate Bridge control.</summary>
public sealed class WorkspaceSwitch : StackPanel
{
    public event Action<string>? ModeChanged;

    public WorkspaceSwitch(string mode)
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        // Any mode other than "lite", including "bridge", is shown as Advanced.
        var pro = mode != "lite";

        Children.Add(new TextBlock
        {
            Text = "Lite",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });

        var toggle = new Button
        {
            Width = 32,
            Height = 18,
            Padding = new Thickness(2),
            Margin = new Thickness(0, 0, 6, 0),
            BorderThickness = new Thickness(0),
            ToolTip = "Switch between Lite and Advanced"
        };
        toggle.SetResourceReference(Panel.BackgroundProperty, pro ? "Accent" : "Secondary");
        var knob = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = pro ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        knob.SetResourceReference(Border.BackgroundProperty, pro ? "AccentText" : "Muted");
        toggle.Content = knob;
        toggle.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetName(toggle, pro ? "Switch to Lite" : "Switch to Advanced");
        // From "bridge" this yields "lite", since only "lite" maps to "pro".
        toggle.Click += (_, _) => ModeChanged?.Invoke(ToggleMode(mode));
        Children.Add(toggle);

        Children.Add(new TextBlock
        {
            Text = "Advanced",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });

        // The Bridge button exists only in Advanced, so ToggleBridge is not reached from "lite"
        // through this control.
        if (pro)
        {
            var bridge = new Button
            {
                Content = "Bridge",
                FontSize = 11,
                Height = 26,
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0),
                BorderThickness = new Thickness(0),
                ToolTip = "Open or close Bridge workspace"
            };
            bridge.SetResourceReference(Panel.BackgroundProperty, mode == "bridge" ? "Accent" : "Secondary");
            AutomationProperties.SetName(bridge, mode == "bridge" ? "Close Bridge" : "Open Bridge");
            bridge.Click += (_, _) => ModeChanged?.Invoke(ToggleBridge(mode));
            Children.Add(bridge);
        }
    }

    public static string ToggleMode(string mode) => mode == "lite" ? "pro" : "lite";

    /// <summary>
    /// "bridge" gives "pro", "pro" gives "bridge", and any other string, even one shown as
    /// Advanced, gives "lite".
    /// </summary>
    public static string ToggleBridge(string mode) =>
        mode == "bridge" ? "pro" : mode == "pro" ? "bridge" : "lite";

    /// <summary>
    /// e.g. preference "last" with last "bridge" gives "lite", since only "pro" carries over.
    /// </summary>
    public static string ResolveEditingView(string preference, string last) =>
        preference == "pro" || (preference == "last" && last == "pro") ? "pro" : "lite";
}
