using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using System;
using System.Globalization;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Small builders for the wallet's controls, with the glyph paths and the theme's paints.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// All glyph paths use coordinates from 0 to 24, because Glyph draws them on a 24-unit canvas.
    /// </summary>
    public const string Globe = "M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M2,12 L22,12 M12,2 C16,6 16,18 12,22 M12,2 C8,6 8,18 12,22";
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
    public const string Refresh = "M23,4 L23,10 L17,10 M1,20 L1,14 L7,14 M3.51,9 A9,9 0 0 1 18.36,5.64 L23,10 M1,14 L5.64,18.36 A9,9 0 0 0 20.49,15";

    /// <summary>
    /// Needs Application.Current. The resource under the key must be a brush, or the cast throws.
    /// </summary>
    public static IBrush Brush(string key) => (IBrush)Application.Current!.FindResource(key)!;
    public static FontFamily SignFace => (FontFamily)Application.Current!.FindResource("SignFace")!;

    // ---- Elements ---------------------------------------------------------

    /// <summary>The application's icon.</summary>
    public static WindowIcon AppIcon => new(AssetLoader.Open(new Uri(OperatingSystem.IsLinux()
        ? "avares://Calrizo.Wallet/Assets/icon-256.png"
        : "avares://Calrizo.Wallet/Assets/app.ico")));

    public static TextBlock Text(string text, params string[] classes)
    {
        // Text builds a WalletText, while Plain builds a plain TextBlock. Wrap inherits the
        // WalletText.
        var label = new WalletText { Text = text, VerticalAlignment = VerticalAlignment.Center };
        foreach (var cls in classes) label.Classes.Add(cls);
        return label;
    }

    /// <summary>Like <see cref="Text"/>, but a plain text block.</summary>
    public static TextBlock Plain(string text, params string[] classes)
    {
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        foreach (var cls in classes) label.Classes.Add(cls);
        return label;
    }

    /// <summary>Text that wraps across several lines.</summary>
    public static TextBlock Wrap(string text, params string[] classes)
    {
        var label = Text(text, classes);
        label.TextWrapping = TextWrapping.Wrap;
        return label;
    }

    /// <summary>Wrapping text made of runs, each bold or normal.</summary>
    public static TextBlock Runs(params (string Text, bool Bold)[] parts)
    {
        // Runs sets no Text. Callers that need a screen-reader name set it themselves.
        var label = new WalletText { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (text, bold) in parts) label.Inlines!.Add(new Run(text) { FontWeight = bold ? FontWeight.Bold : FontWeight.Normal });
        return label;
    }

    public static Button Button(string text, string kind, string automationId, Action onClick, params string[] more)
    {
        var button = new Button { Content = text };
        button.Classes.Add(kind);
        foreach (var cls in more) button.Classes.Add(cls);
        AutomationProperties.SetAutomationId(button, automationId);
        // The screen-reader name defaults to the visible text. Callers override it when the label
        // holds symbols.
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => onClick();
        return button;
    }

    public static Button Link(string text, string automationId, Action onClick, bool underline = false)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, TextDecorations = underline ? TextDecorations.Underline : null },
        };
        button.Classes.Add("link");
        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => onClick();
        return button;
    }

    public static StackPanel Row(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static StackPanel Column(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static Border Box(string kind, Control child, Thickness? margin = null)
    {
        var box = new Border { Child = child };
        box.Classes.Add(kind);
        // Without a margin, the one from the "kind" style class is left in place.
        if (margin is Thickness m) box.Margin = m;
        return box;
    }

    /// <summary>The host chip. It is content-sized, never stretched (hostnames can be very long).</summary>
    public static Border Chip(string text, string kind = "")
    {
        var chip = new Border
        {
            Child = new TextBlock { Text = text },
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        chip.Classes.Add("chip");
        // An empty kind adds no second class.
        if (kind.Length > 0) chip.Classes.Add(kind);
        return chip;
    }

    public static Border Rule(double top = 4, double bottom = 4)
    {
        var rule = new Border();
        rule.Classes.Add("rule");
        rule.Margin = new Thickness(0, top, 0, bottom);
        return rule;
    }

    /// <summary>A stroked glyph drawn on a 24-unit canvas and scaled to the given size.</summary>
    public static Control Glyph(string data, IBrush stroke, double size = 16, double thickness = 2.2)
    {
        var path = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        // The Viewbox scales the 24-unit canvas uniformly to size. Stroke thickness is in canvas
        // units, so it scales too: at size 12, a thickness of 2.4 draws about 1.2 px.
        var mark = new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        mark.Child = new Canvas { Width = 24, Height = 24, Children = { path } };
        return mark;
    }

    /// <summary>A dark tile with a paper glyph: the destination avatar (Globe) and the device block (Screen).</summary>
    public static Border Tile(string glyph, double size = 24, string background = "Sign")
    {
        // Tiles of size 30 and up get radius 6, smaller ones radius 5.
        var tile = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size >= 30 ? 6 : 5), Background = Brush(background), VerticalAlignment = VerticalAlignment.Center };
        // The glyph is inset 20% on each side: a 24 tile leaves 14.4 units for it. The inner size
        // of 24 is rescaled by this outer Viewbox.
        tile.Child = new Viewbox { Margin = new Thickness(size * 0.2), Child = Glyph(glyph, Brushes.White, 24) };
        return tile;
    }

    /// <summary>The "your turn" mark on a past step: an Ink disc with a white check.</summary>
    public static Border InkCheck(double size = 16)
    {
        // A radius of half the size makes a disc. The check is inset 22%: at size 16 that is 3.52
        // on each side.
        var dot = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = Brush("Ink"), VerticalAlignment = VerticalAlignment.Center };
        dot.Child = new Viewbox { Margin = new Thickness(size * 0.22), Child = Glyph(Check, Brushes.White, 24, 3.2) };
        return dot;
    }

    /// <summary>A step number in a circle. The opening question takes the filled Signal seal.</summary>
    public static Border Stop(int number, bool first, bool paid)
    {
        // A radius of 13 on a 26 box makes a circle. When first is true it overrides paid for the
        // border and fill. Only non-first paid stops get the thinner Outline border.
        var mark = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            BorderThickness = new Thickness(paid ? 1.5 : 2),
            BorderBrush = first ? Brush("SignalDeep") : paid ? Brush("Outline") : Brush("Sign"),
            Background = first ? Brush("SignalDeep") : Brushes.White,
            VerticalAlignment = VerticalAlignment.Top,
        };
        mark.Child = new TextBlock
        {
            Text = number.ToString(CultureInfo.InvariantCulture),
            FontFamily = SignFace,
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            Foreground = first ? Brushes.White : Brush("Sign"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return mark;
    }

    public static Grid Columns(string definition, params Control[] children)
    {
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(definition) };
        // Child i goes to column i, so the children should come in the order of the column
        // definitions.
        for (int i = 0; i < children.Length; i++)
        {
            Grid.SetColumn(children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }
}
