using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Sizes the question windows to their content, never past the screen: the body scrolls when
/// it does not fit, and the buttons under it stay in view.
/// </summary>
internal static class WindowLayout
{
    /// <summary>The window grows with its content up to the screen's working height.</summary>
    public static void Prepare(Window window, double minimumBodyHeight)
    {
        window.SizeToContent = SizeToContent.Height;
        window.MaxHeight = MaxHeight(window, minimumBodyHeight);
    }

    /// <summary>The screen's working height, but never less than the minimum.</summary>
    public static double MaxHeight(Window window, double minimum) =>
        Math.Max(minimum, ScreenArea.WorkingSize(window).Height);

    /// <summary>
    /// The body in a scroller that takes what is left of the screen once desiredHeight (the
    /// parts outside the body, such as the buttons) is set aside, and at least minimumBodyHeight.
    /// </summary>
    public static Control Body(Window window, Control body, double desiredHeight, double minimumBodyHeight) => new ScrollViewer
    {
        Content = body,
        MaxHeight = Math.Max(minimumBodyHeight, MaxHeight(window, minimumBodyHeight) - desiredHeight),
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalContentAlignment = VerticalAlignment.Top,
    };
}
