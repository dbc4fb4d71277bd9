using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Calrizo.Wallet.Everywhere;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// A small notice window shown while an Everywhere job runs: listening, writing, or a short
/// result. It never takes focus (ShowActivated is false and the window gets WS_EX_NOACTIVATE), and
/// as a tool window it stays out of Alt+Tab. Errors stay up for eight seconds, other notices for
/// three and a half.
/// </summary>
internal sealed class EverywhereIndicator : IIndicator
{
    static readonly TimeSpan NoticeFor = TimeSpan.FromSeconds(3.5);
    static readonly TimeSpan ErrorFor = TimeSpan.FromSeconds(8);

    IndicatorWindow? _window;
    /// <summary>
    /// _generation is a generation number. Every Show and Hide raises it, and queued work acts only if
    /// its number is still the latest.
    /// </summary>
    int _generation;

    public void Show(IndicatorKind kind, string text)
    {
        // The number is taken on the calling thread before posting, so the order of the calls, not
        // the order the posts run in, decides which notice wins.
        var showing = Interlocked.Increment(ref _generation);
        DesktopUi.PostSafe(() =>
        {
            if (showing != Volatile.Read(ref _generation))
            {
                return; // a later job put its own up; this one lost before its first paint
            }

            var window = _window;
            if (window is null || !window.IsVisible)
            {
                // A missing or hidden window is replaced rather than redrawn.
                _window = new IndicatorWindow();
                _window.Closed += (_, _) => _window = null;
                _window.Draw(kind, text);
                _window.Show();
            }
            else
            {
                window.Draw(kind, text);
            }

            // Error closes after 8 s and Notice after 3.5 s. Listening and Writing stay up until
            // Hide or the next Show.
            if (kind is IndicatorKind.Error or IndicatorKind.Notice)
            {
                DispatcherTimer.RunOnce(
                    () =>
                    {
                        // The timer closes the window only if no Show or Hide came after this one.
                        if (showing == Volatile.Read(ref _generation))
                        {
                            CloseWindow();
                        }
                    },
                    kind == IndicatorKind.Error ? ErrorFor : NoticeFor);
            }
        });
    }

    public void Hide()
    {
        // Raising the number discards any posted Show and any pending close timer from before.
        Interlocked.Increment(ref _generation);
        DesktopUi.PostSafe(CloseWindow);
    }

    private void CloseWindow()
    {
        var window = _window;
        _window = null;
        window?.Close();
    }

    private sealed class IndicatorWindow : CornerWindow
    {
        private const int GwlExStyle = -20;
        private const int WsExNoActivate = 0x08000000;
        private const int WsExToolWindow = 0x00000080;

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW"), SupportedOSPlatform("windows")]
        private static extern int GetWindowLong(nint window, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW"), SupportedOSPlatform("windows")]
        private static extern int SetWindowLong(nint window, int index, int value);

        private readonly Border _card;

        public IndicatorWindow() : base(width: 260)
        {
            _card = new Border
            {
                Padding = new Thickness(14, 12),
                Margin = new Thickness(18),
                Background = Brushes.White,
                Cursor = DragCursor
            };
            Title = "Agent wallet Everywhere";
            ShowActivated = false;
            _card.Classes.Add("popup");
            _card.Classes.Add("notice");
            Content = _card;
            AutomationProperties.SetAutomationId(this, "EverywhereIndicator");
            Opened += (_, _) =>
            {
                // The native handle exists only once the window is open. OR-ing keeps the existing
                // style bits: WS_EX_NOACTIVATE stops clicks from taking focus, and
                // WS_EX_TOOLWINDOW keeps the window off the taskbar and Alt+Tab. Other systems have
                // no user32, and ShowActivated alone keeps the focus where it is.
                var handle = TryGetPlatformHandle();
                if (OperatingSystem.IsWindows() && handle is not null)
                {
                    var style = GetWindowLong(handle.Handle, GwlExStyle);
                    SetWindowLong(handle.Handle, GwlExStyle, style | WsExNoActivate | WsExToolWindow);
                }
            };
        }

        public void Draw(IndicatorKind kind, string text)
        {
            // Notice falls to the last arm. Only Listening and Writing carry the "Esc cancels" hint:
            // Esc stops a recording and a write alike.
            var (icon, tone, hint) = kind switch
            {
                IndicatorKind.Listening => (SettingsWindow.MicrophoneGlyph, "SignalDeep", "Esc cancels"),
                IndicatorKind.Writing => (Ui.List, "Sign", "Esc cancels"),
                IndicatorKind.Error => (Ui.Cross, "SignalDeep", ""),
                _ => (Ui.Check, "Sign", "")
            };

            var label = Ui.Wrap(text, "strong");
            AutomationProperties.SetAutomationId(label, "EverywhereIndicatorText");
            AutomationProperties.SetName(label, text);
            var stack = Ui.Column(2, label);
            if (hint.Length > 0)
            {
                stack.Children.Add(Ui.Text(hint, "muted", "small"));
            }

            var medallion = Ui.Tile(icon, 26, tone);
            medallion.Margin = new Thickness(0, 0, 10, 0);
            medallion.VerticalAlignment = VerticalAlignment.Top;
            _card.Child = Ui.Row(0, medallion, stack);

            AutomationProperties.SetName(this, "Everywhere: " + text);
        }
    }
}
