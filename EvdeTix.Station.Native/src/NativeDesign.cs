using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace EvdeTix.Station.Native;

public static class Icons
{
    /// <summary>
    /// The value is a key of IconData.
    /// </summary>
    public const string Expand = "ChevronDown";
}

/// <summary>
/// The Station's palettes, implicit styles and line icons.
/// </summary>
public static class NativeDesign
{
    public sealed record ThemeOption(string Key, string Name, bool Light);

    /// <summary>
    /// Each palette lists its colours in this order; index i of a palette becomes the brush named
    /// BrushKeys[i].
    /// </summary>
    static readonly string[] BrushKeys = ["Background", "Surface", "Border", "Text", "Muted", "Accent", "AccentText", "Secondary"];

    // Colours in the order of BrushKeys.
    static readonly Dictionary<string, string[]> Palettes = new()
    {
        ["light"] = ["#F6F7F9", "#FFFFFF", "#D9DDE3", "#1F2933", "#6B7280", "#2563EB", "#FFFFFF", "#E5E7EB"],
        ["paper"] = ["#F7F3EA", "#FFFDF7", "#E2D9C6", "#2B2620", "#7A6F5F", "#B45309", "#FFFFFF", "#EDE4D3"],
        ["dark"] = ["#16181D", "#1F2228", "#343842", "#E6E8EC", "#9AA1AD", "#60A5FA", "#0B1220", "#2C313A"],
        ["midnight"] = ["#0B1020", "#131A2E", "#27304A", "#E2E8F0", "#8B95AD", "#A78BFA", "#140B2E", "#1E2740"]
    };

    /// <summary>
    /// The keys must match the Palettes keys, because Theme indexes Palettes with the key GetTheme
    /// returns. Themes[0] is the fallback.
    /// </summary>
    public static IReadOnlyList<ThemeOption> Themes { get; } =
    [
        new("light", "Light", true),
        new("paper", "Paper", true),
        new("dark", "Dark", false),
        new("midnight", "Midnight", false)
    ];

    /// <summary>
    /// An unknown key gives the first theme.
    /// </summary>
    public static ThemeOption GetTheme(string? key) => Themes.FirstOrDefault(t => t.Key == key) ?? Themes[0];

    /// <summary>
    /// Puts the palette's brushes and the implicit Window and TextBox styles into the application
    /// resources. The styles refer to the brushes dynamically, so open windows follow a change.
    /// </summary>
    public static void Theme(string key)
    {
        var resources = Application.Current.Resources;
        // Going through GetTheme means an unknown or null key falls back to "light" rather than
        // throwing at the indexer.
        var colors = Palettes[GetTheme(key).Key];
        for (var i = 0; i < BrushKeys.Length; i++)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i]));
            // A frozen brush cannot change and may be used from any thread.
            brush.Freeze();
            // Replacing a key updates every DynamicResource and SetResourceReference that names
            // it.
            resources[BrushKeys[i]] = brush;
        }
        // The styles are built only on the first call. Later calls swap only the brushes, which
        // the dynamic references pick up.
        if (resources.Contains(typeof(Window))) return;
        var window = new Style(typeof(Window));
        window.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Background")));
        window.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Text")));
        // The font is fixed and does not vary by theme.
        window.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Segoe UI")));
        resources[typeof(Window)] = window;
        var textBox = new Style(typeof(TextBox));
        textBox.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Surface")));
        textBox.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Text")));
        textBox.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Border")));
        // The caret follows the text colour, so it stays visible on the dark palettes.
        textBox.Setters.Add(new Setter(TextBox.CaretBrushProperty, new DynamicResourceExtension("Text")));
        textBox.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
        textBox.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        resources[typeof(TextBox)] = textBox;
    }

    // 24 × 24 line drawings; a segment of length 0.01 draws a dot.
    static readonly Dictionary<string, string> IconData = new()
    {
        ["Home"] = "M3 11 L12 3 L21 11 M5 9.5 V21 H19 V9.5 M10 21 V14 H14 V21",
        ["Play"] = "M7 4 L19 12 L7 20 Z",
        ["Pause"] = "M8 5 V19 M16 5 V19",
        ["Square"] = "M5 5 H19 V19 H5 Z",
        ["CircleDot"] = "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M10 12 A2 2 0 1 0 14 12 A2 2 0 1 0 10 12 Z",
        ["Timer"] = "M4 13 A8 8 0 1 0 20 13 A8 8 0 1 0 4 13 Z M12 9 V13 L15 15 M9 2 H15",
        ["Settings"] = "M9 12 A3 3 0 1 0 15 12 A3 3 0 1 0 9 12 Z M5 12 A7 7 0 1 0 19 12 A7 7 0 1 0 5 12 Z M12 2.5 V5 M12 19 V21.5 M2.5 12 H5 M19 12 H21.5 M5.3 5.3 L7 7 M17 17 L18.7 18.7 M5.3 18.7 L7 17 M17 7 L18.7 5.3",
        ["Moon"] = "M20 14.5 A8 8 0 1 1 9.5 4 A6.5 6.5 0 0 0 20 14.5 Z",
        ["Sun"] = "M8 12 A4 4 0 1 0 16 12 A4 4 0 1 0 8 12 Z M12 2 V4 M12 20 V22 M2 12 H4 M20 12 H22 M4.9 4.9 L6.3 6.3 M17.7 17.7 L19.1 19.1 M4.9 19.1 L6.3 17.7 M17.7 6.3 L19.1 4.9",
        ["FolderOpen"] = "M3 19 V5 H9 L11 7 H19 V10 M3 19 L6 11 H22 L19 19 Z",
        ["GripVertical"] = "M9 6 H9.01 M9 12 H9.01 M9 18 H9.01 M15 6 H15.01 M15 12 H15.01 M15 18 H15.01",
        ["Code"] = "M8 7 L3 12 L8 17 M16 7 L21 12 L16 17",
        ["ChevronUp"] = "M6 15 L12 9 L18 15",
        ["ChevronDown"] = "M6 9 L12 15 L18 9",
        ["Menu"] = "M4 6 H20 M4 12 H20 M4 18 H20",
        ["MoreVertical"] = "M12 5 H12.01 M12 12 H12.01 M12 19 H12.01",
        ["Import"] = "M12 3 V15 M7 10 L12 15 L17 10 M4 17 V21 H20 V17",
        ["Plus"] = "M12 5 V19 M5 12 H19",
        ["Star"] = "M12 3 L14.6 9 L21 9.5 L16.1 13.7 L17.6 20 L12 16.6 L6.4 20 L7.9 13.7 L3 9.5 L9.4 9 Z",
        ["Info"] = "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M12 11 V16 M12 8 H12.01",
        ["Bookmark"] = "M6 3 H18 V21 L12 16 L6 21 Z",
        ["MessageSquare"] = "M4 4 H20 V16 H9 L4 20 Z",
        ["Braces"] = "M8 3 H7 A2 2 0 0 0 5 5 V10 L3 12 L5 14 V19 A2 2 0 0 0 7 21 H8 M16 3 H17 A2 2 0 0 1 19 5 V10 L21 12 L19 14 V19 A2 2 0 0 1 17 21 H16",
        ["MousePointer"] = "M4 4 L11 20 L13.5 13.5 L20 11 Z",
        ["Keyboard"] = "M2 6 H22 V18 H2 Z M6 10 H6.01 M10 10 H10.01 M14 10 H14.01 M18 10 H18.01 M7 14 H17",
        ["Clock"] = "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M12 7 V12 L15 14",
        ["Search"] = "M4 11 A7 7 0 1 0 18 11 A7 7 0 1 0 4 11 Z M16 16 L21 21",
        ["Text"] = "M4 7 V4 H20 V7 M9 20 H15 M12 4 V20",
        ["Window"] = "M3 4 H21 V20 H3 Z M3 9 H21",
        ["Globe"] = "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M3 12 H21 M12 3 A4 9 0 0 1 12 21 A4 9 0 0 1 12 3 Z",
        ["Table"] = "M3 4 H21 V20 H3 Z M3 10 H21 M3 15 H21 M9 4 V20",
        ["File"] = "M6 2 H14 L19 7 V22 H6 Z M14 2 V7 H19",
        ["Database"] = "M4 5 A8 3 0 1 0 20 5 A8 3 0 1 0 4 5 Z M4 5 V19 A8 3 0 0 0 20 19 V5 M4 12 A8 3 0 0 0 20 12",
        ["Mail"] = "M3 5 H21 V19 H3 Z M3 5 L12 13 L21 5",
        ["Camera"] = "M3 7 H7 L9 4 H15 L17 7 H21 V19 H3 Z M8.5 13 A3.5 3.5 0 1 0 15.5 13 A3.5 3.5 0 1 0 8.5 13 Z",
        ["Terminal"] = "M4 17 L10 11 L4 5 M12 19 H20",
        ["Hash"] = "M4 9 H20 M4 15 H20 M10 3 L8 21 M16 3 L14 21",
        ["Repeat"] = "M17 2 L21 6 L17 10 M3 11 V9 A3 3 0 0 1 6 6 H21 M7 22 L3 18 L7 14 M21 13 V15 A3 3 0 0 1 18 18 H3",
        ["Branch"] = "M6 3 V15 M3 18 A3 3 0 1 0 9 18 A3 3 0 1 0 3 18 Z M15 6 A3 3 0 1 0 21 6 A3 3 0 1 0 15 6 Z M18 9 A9 9 0 0 1 9 18",
        ["Shield"] = "M12 22 C12 22 20 18 20 12 V5 L12 2 L4 5 V12 C4 18 12 22 12 22 Z",
        ["Key"] = "M3 15.5 A4.5 4.5 0 1 0 12 15.5 A4.5 4.5 0 1 0 3 15.5 Z M10.7 12.3 L21 2 M17 6 L20 9 M14.5 8.5 L17 11",
        ["Clipboard"] = "M8 4 H6 V22 H18 V4 H16 M8 2 H16 V6 H8 Z",
        ["List"] = "M8 6 H21 M8 12 H21 M8 18 H21 M3 6 H3.01 M3 12 H3.01 M3 18 H3.01",
        ["ArrowUpDown"] = "M7 3 V21 M3 7 L7 3 L11 7 M17 21 V3 M13 17 L17 21 L21 17"
    };

    /// <summary>
    /// A line icon of the given size. Without a brush it follows the theme's Text colour; an unknown
    /// name draws the Code icon.
    /// </summary>
    public static FrameworkElement Icon(string name, double size, Brush? brush = null)
    {
        // The path data is parsed anew on every call, so each icon owns its geometry.
        var path = new Path
        {
            Data = Geometry.Parse(IconData.GetValueOrDefault(name) ?? IconData["Code"]),
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        // A resource reference, unlike a fixed brush, recolours the icon when the theme changes.
        if (brush is null) path.SetResourceReference(Shape.StrokeProperty, "Text");
        else path.Stroke = brush;
        // The fixed 24 × 24 canvas matches the drawing coordinates. The Viewbox scales it and the
        // stroke together: at size 16 the factor is 16/24, so the stroke of 2 draws about 1.33
        // wide.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        return new Viewbox { Width = size, Height = size, Child = canvas };
    }
}
