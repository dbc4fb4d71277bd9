using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// A borderless window kept at the bottom right of the screen's working area, above the other
/// windows, as high as its content. Its card has a margin of see-through window around it for the
/// shadow. Pressing anywhere a control does not take the press drags it; once moved or resized by
/// hand it stays where it was put.
/// </summary>
internal abstract class CornerWindow : Window
{
    /// <summary>The cursor over the parts that drag the window.</summary>
    protected static readonly Cursor DragCursor = new(StandardCursorType.SizeAll);

    private bool _detached;

    protected CornerWindow(int width)
    {
        Width = width;
        SizeToContent = SizeToContent.Height;
        SystemDecorations = SystemDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Topmost = true;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Icon = Ui.AppIcon;
        Opened += (_, _) => Place();
        // Growing content keeps the bottom edge in the corner.
        SizeChanged += (_, _) => { if (!_detached) Place(); };
        PointerPressed += (_, e) =>
        {
            if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            Detach();
            BeginMoveDrag(e);
        };
    }

    /// <summary>The width of the screen's working area, in layout units.</summary>
    protected double WorkingWidth => ScreenArea.WorkingSize(this).Width;

    /// <summary>The height of the screen's working area, in layout units.</summary>
    protected double WorkingHeight => ScreenArea.WorkingSize(this).Height;

    /// <summary>Where the window stands on the screen, in pixels; null before it has a size.</summary>
    protected PixelRect? Frame()
    {
        var size = FrameSize ?? ClientSize;
        if (size.Width <= 0 || size.Height <= 0) return null;
        return new PixelRect(Position, PixelSize.FromSize(size, RenderScaling));
    }

    /// <summary>From now on the window stays where it is rather than keeping to the corner.</summary>
    protected void Detach() => _detached = true;

    /// <summary>A point in the window on the screen, in pixels.</summary>
    protected PixelPoint PointToScreen(Point point) => VisualExtensions.PointToScreen(this, point);

    private void Place()
    {
        if (Frame() is not { } frame) return;
        var area = ScreenArea.Working(this);
        Position = new PixelPoint(area.Right - frame.Width, area.Bottom - frame.Height);
    }
}
