using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvdeTix.Station.Native;

internal sealed record ScheduleStrings(string InvalidTime, string TimePassed);

internal sealed record ActivityTestResult(JsonObject Properties);

public sealed record BookmarkState(IReadOnlySet<string> Bookmarks);

internal static class SettingsService
{
    /// <summary>
    /// The two-letter language of the user interface culture, such as "en".
    /// </summary>
    public static string Language => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
}

internal sealed class LambdaCommand(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute();
}

internal static class DesignerCore
{
    /// <summary>
    /// Gives an editor control the palette's colours, following theme changes.
    /// </summary>
    public static void ApplyControlStyle(Control control)
    {
        control.SetResourceReference(Control.ForegroundProperty, "Text");
        control.SetResourceReference(Control.BackgroundProperty, "Surface");
        control.SetResourceReference(Control.BorderBrushProperty, "Border");
        control.VerticalContentAlignment = VerticalAlignment.Center;
        control.Padding = new Thickness(6, 2, 6, 2);
    }
}

internal static class ActionCanvas
{
    static readonly HashSet<FrameworkElement> Pulsing = [];

    /// <summary>
    /// Pulses the card from the pressed point. A second press while the pulse runs is taken here
    /// and returns true, so a quick double press does not select or toggle the card twice.
    /// </summary>
    public static bool BeginSelectionAnimation(FrameworkElement? source, FrameworkElement card, Point position)
    {
        if (Pulsing.Contains(card)) return true;
        var scale = new ScaleTransform(1, 1, position.X, position.Y);
        card.RenderTransform = scale;
        var pulse = new DoubleAnimation(.97, 1, TimeSpan.FromMilliseconds(160));
        pulse.Completed += (_, _) => Pulsing.Remove(card);
        Pulsing.Add(card);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        return false;
    }
}

public static class StationJson
{
    /// <summary>
    /// Replaces the target's properties with the source's; the source keeps its own nodes.
    /// </summary>
    public static void CopyFrom(this JsonObject target, JsonObject source)
    {
        target.Clear();
        foreach (var (key, value) in source) target[key] = value?.DeepClone();
    }
}

public static class WorkflowTimingCaution
{
    extension(WorkflowTiming)
    {
        public static string CautionConfirmationText =>
            "Keeping less than half of the existing pauses can make steps run before the application is ready. Apply anyway?";

        /// <summary>
        /// Scaling below 50% of the existing pauses asks first.
        /// </summary>
        public static bool RequiresCautionConfirmation(double percent) => percent < 50;
    }
}
