using System.Windows;
using System.Windows.Media;
using EvdeTix.Station.Native;

namespace EvdeTix.Station.Desktop;

public static class VisualTree
{
    /// <summary>
    /// The ancestors of the given type, nearest first. Elements outside the visual tree, such as
    /// text runs, continue through their logical parent.
    /// </summary>
    public static IEnumerable<DependencyObject> Ancestors(this DependencyObject? source, Type type)
    {
        for (var item = source is null ? null : NativeWindow.HoverParent(source); item is not null; item = NativeWindow.HoverParent(item))
            if (type.IsInstanceOfType(item)) yield return item;
    }

    public static IEnumerable<T> FindDescendants<T>(this DependencyObject source) where T : DependencyObject
    {
        if (source is not (Visual or System.Windows.Media.Media3D.Visual3D)) yield break;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(source); i++)
        {
            var child = VisualTreeHelper.GetChild(source, i);
            if (child is T match) yield return match;
            foreach (var descendant in child.FindDescendants<T>()) yield return descendant;
        }
    }
}
