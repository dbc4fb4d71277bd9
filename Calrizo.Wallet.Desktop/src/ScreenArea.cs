using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace Calrizo.Wallet.Desktop;

/// <summary>The part of the screen a window may use, and where the pointer is on it.</summary>
internal static class ScreenArea
{
    /// <summary>A working area for when no screen can be read (before the platform knows one).</summary>
    private static readonly PixelRect Fallback = new(0, 0, 1280, 800);

    /// <summary>The working area (without taskbars and panels) of the window's screen, in screen pixels.</summary>
    public static PixelRect Working(WindowBase window) =>
        (window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary)?.WorkingArea ?? Fallback;

    /// <summary>The same area in layout units, for sizes set on the window.</summary>
    public static Size WorkingSize(WindowBase window)
    {
        var area = Working(window);
        var scaling = (window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary)?.Scaling ?? 1;
        return new Size(area.Width / scaling, area.Height / scaling);
    }

    /// <summary>
    /// The pointer's x on the screen in pixels, where the system tells it (Windows); null
    /// elsewhere, and the caller works it out from the pointer event.
    /// </summary>
    public static int? CursorX() => OperatingSystem.IsWindows() && GetCursorPos(out var point) ? point.X : null;

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorPoint { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out CursorPoint point);
}
