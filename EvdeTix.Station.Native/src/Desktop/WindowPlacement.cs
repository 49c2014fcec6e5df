using System.Windows;

namespace EvdeTix.Station.Desktop;

public static class WindowPlacement
{
    /// <summary>
    /// Keeps a normal window no larger than the work area and brings it back onto the primary work
    /// area when a display change or DPI change left it outside every screen.
    /// </summary>
    public static void Fit(Window window)
    {
        if (window.WindowState != WindowState.Normal) return;
        var area = SystemParameters.WorkArea;
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, area.Width);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, area.Height);
        if (double.IsNaN(window.Left) || double.IsNaN(window.Top)) return;
        var screens = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        if (screens.IntersectsWith(new Rect(window.Left, window.Top, width, height))) return;
        window.Left = area.Left + Math.Max(0, (area.Width - width) / 2);
        window.Top = area.Top + Math.Max(0, (area.Height - height) / 2);
    }
}
