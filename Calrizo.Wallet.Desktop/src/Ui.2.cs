/*
 * Builds Avalonia controls in code for the desktop windows: text blocks, buttons with automation
 * ids and names, stacks, grids and stroked icons. Looks of each control come mostly from the style
 * classes added to it. Brushes and the SignFace font are read from the application's resources by
 * key, so Application.Current must exist when these run. Path strings are parsed by Glyph onto a
 * 24 by 24 canvas scaled to the requested size. Tile and InkCheck put such a glyph, in white, on a
 * coloured rounded Border.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Calrizo.Wallet.Desktop;

// Small helpers shared by every window. Everything here is ordinary Avalonia markup done in code.
internal static class Ui
{
    // Geometry for the brand's own illustrations and chrome strokes.
    public const string Globe = "M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M2,12 L22,12 M12,2 C16,6 16,18 12,22 M12,2 C8,6 8,18 12,22";
    /// <summary>
    /// Like Globe, each of these strings is drawn by Glyph on a 24 by 24 canvas, so its coordinates
    /// are in that space.
    /// </summary>
    public const string Screen = "M3,4 L21,4 L21,16 L3,16 Z M8,20 L16,20 M12,16 L12,20";
    public const string Key = "M8,9 A4,4 0 1 0 8,17 A4,4 0 1 0 8,9 Z M12,13 L21,13 M18,13 L18,16 M21,13 L21,16";
    public const string Check = "M5,12 L10,17 L19,7";
    public const string Cross = "M6,6 L18,18 M18,6 L6,18";
    public const string Arrow = "M2,12 L20,12 M14,6 L20,12 L14,18";
    public const string Up = "M6,15 L12,9 L18,15";
    public const string Down = "M6,9 L12,15 L18,9";
    public const string Minus = "M6,12 L18,12";
    public const string Gauge = "M3,17 A9,9 0 0 1 21,17 M12,17 L16,10";
    public const string List = "M5,6 L19,6 M5,12 L19,12 M5,18 L14,18";
    public const string Plus = "M6,12 L18,12 M12,6 L12,18";

    /// <summary>
    /// Looks the key up in the application's resources and casts the result, so the key must name a
    /// brush.
    /// </summary>
    public static IBrush Brush(string key) => (IBrush)Application.Current!.FindResource(key)!;
    public static FontFamily SignFace => (FontFamily)Application.Current!.FindResource("SignFace")!;

    public static TextBlock Text(string text, params string[] classes)
    {
        // Centred vertically so it lines up with icons and buttons in Row and Columns. The classes
        // select its style.
        var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        foreach (var c in classes) tb.Classes.Add(c);
        return tb;
    }

    public static TextBlock Wrap(string text, params string[] classes)
    {
        // Same as Text, except that long lines wrap instead of running past the panel's width.
        var tb = Text(text, classes);
        tb.TextWrapping = TextWrapping.Wrap;
        return tb;
    }

    // A line with one part set heavy, for "Host wants to save…".
    public static TextBlock Runs(params (string text, bool bold)[] parts)
    {
        // Each tuple becomes one Run. For example, (Host, true) followed by (" wants to use your
        // AI", false) gives a bold host name and then normal text.
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (text, bold) in parts)
            tb.Inlines!.Add(new Run(text) { FontWeight = bold ? FontWeight.Bold : FontWeight.Normal });
        return tb;
    }

    // Screen readers get the button's text as its name.
    public static Button Button(string text, string kind, string automationId, Action onClick, params string[] more)
    {
        // kind is the first style class and more adds the rest. ("Show", "allow", …, "small")
        // gives the classes allow and small.
        var button = new Button { Content = text, Classes = { kind } };
        foreach (var c in more) button.Classes.Add(c);
        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => onClick();
        return button;
    }

    public static Button Link(string text, string automationId, Action onClick, bool underline = false)
    {
        // Content is a TextBlock so that underline can be applied. Because of this, the name for
        // screen readers is set from text below.
        var button = new Button
        {
            Content = new TextBlock { Text = text, TextDecorations = underline ? TextDecorations.Underline : null },
            Classes = { "link" },
        };
        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => onClick();
        return button;
    }

    public static StackPanel Row(double spacing, params Control[] children)
    {
        // Children are added in argument order, left to right, spaced by spacing.
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static StackPanel Column(double spacing, params Control[] children)
    {
        // Children are stacked top to bottom in argument order.
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    // A padded, optionally outlined panel.
    public static Border Box(string kind, Control child, Thickness? margin = null)
    {
        var b = new Border { Child = child, Classes = { kind } };
        // A margin is set only when one is given, so without it any margin from the style stays.
        if (margin is { } m) b.Margin = m;
        return b;
    }

    public static Border Chip(string text, string kind = "")
    {
        var b = new Border { Child = new TextBlock { Text = text }, HorizontalAlignment = HorizontalAlignment.Left, Classes = { "chip" } };
        // An empty kind adds no extra class, which leaves just "chip".
        if (kind.Length > 0) b.Classes.Add(kind);
        return b;
    }

    /// <summary>
    /// An empty styled Border used as a divider. Only its top and bottom margins are set here.
    /// </summary>
    public static Border Rule(double top = 4, double bottom = 4) => new Border { Classes = { "rule" }, Margin = new Thickness(0, top, 0, bottom) };

    // The brand geometry, stroked. Scaled into a square so it keeps its proportions at any size.
    public static Control Glyph(string data, IBrush stroke, double size = 16, double thickness = 2.2)
    {
        // Round caps and joins soften the ends and corners of the open strokes.
        var path = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        // The path sits on a 24 by 24 canvas, and the Viewbox scales that canvas uniformly to
        // size. For example, size 12 draws at half scale, and the stroke thins with it.
        return new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Canvas { Width = 24, Height = 24, Children = { path } },
        };
    }

    // A brand icon sitting on its coloured tile.
    public static Border Tile(string glyph, double size = 24, string background = "Sign")
    {
        // Corner radius is 6 from size 30 up, otherwise 5. The inner margin is 20% of size, so a
        // 24 tile leaves 14.4 units for the glyph.
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size >= 30 ? 6 : 5),
            Background = Brush(background),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Viewbox { Margin = new Thickness(size * 0.2), Child = Glyph(glyph, Brushes.White, 24) },
        };
    }

    // Brand ink tile with a tick, for status rows that succeed.
    public static Border InkCheck(double size = 16) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size / 2),
        Background = Brush("Ink"),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new Viewbox { Margin = new Thickness(size * 0.22), Child = Glyph(Check, Brushes.White, 24, 3.2) },
    };

    // One numbered stop on the life-of-a-clip strip. A paid stop is drawn with a thinner outline.
    public static Border Stop(int number, bool first, bool paid) => new()
    {
        Width = 26,
        Height = 26,
        CornerRadius = new CornerRadius(13),
        BorderThickness = new Thickness(paid ? 1.5 : 2),
        BorderBrush = first ? Brush("SignalDeep") : paid ? Brush("Outline") : Brush("Sign"),
        Background = first ? Brush("SignalDeep") : Brushes.White,
        VerticalAlignment = VerticalAlignment.Top,
        Child = new TextBlock
        {
            Text = number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FontFamily = SignFace,
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            Foreground = first ? Brushes.White : Brush("Sign"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    public static Grid Columns(string definition, params Control[] children)
    {
        // Child i goes into column i. With "Auto,*,Auto" and three children, they land in columns
        // 0, 1 and 2.
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(definition) };
        for (var i = 0; i < children.Length; i++)
        {
            Grid.SetColumn(children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }
}
