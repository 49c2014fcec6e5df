using System.Windows;
using System.Windows.Controls;

namespace EvdeTix.Station.Desktop;

/// <summary>
/// A context menu built from actions, which closes when its source window loses activation.
/// </summary>
public sealed class EnhancedContextMenu : ContextMenu
{
    public Window? SourceWindow { get; set; }

    public void AddItem(string header, Action action, bool isChecked)
    {
        var item = new MenuItem { Header = header, IsChecked = isChecked };
        item.Click += (_, _) => action();
        Items.Add(item);
    }

    public void Show()
    {
        if (SourceWindow is { } window)
        {
            void Close(object? sender, EventArgs e) => IsOpen = false;
            window.Deactivated += Close;
            Closed += (_, _) => window.Deactivated -= Close;
        }
        IsOpen = true;
    }
}
