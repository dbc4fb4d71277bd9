/*
 * Builds small corner notices that do not take focus and report the user's choice as a string
 * through Result. Each factory creates the window, adds a header strip from Header to _body, and
 * then adds buttons whose clicks call Answer with a fixed id. Answer completes _answer and closes
 * the window. The Closed handler marks the window closed, drops any cancellation registration and
 * completes with null. So Escape, the close button, a cancelled token, a timeout or a close from
 * outside all end as null, unless a choice came first.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Calrizo.Wallet.Engine;

namespace Calrizo.Wallet.Desktop;

// A notice: a small corner window, like a grown-up notification.
// It never takes keyboard focus; Escape answers null, the same as closing it.
internal sealed class ToastWindow : CornerWindow
{
    /// <summary>
    /// RunContinuationsAsynchronously stops awaiting code from running inline inside Answer or the
    /// Closed handler when the result is set.
    /// </summary>
    private readonly TaskCompletionSource<string?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly StackPanel _body = new() { Spacing = 10 };
    /// <summary>
    /// Stays default until CloseOn sets it, and disposing a default registration in Closed does
    /// nothing.
    /// </summary>
    private CancellationTokenRegistration _timeout;
    /// <summary>
    /// Set by the Closed handler, so Answer does not call Close on a window that has already
    /// closed.
    /// </summary>
    private bool _closed;

    private ToastWindow(string title) : base(352)
    {
        Title = title;
        // The notice appears without becoming the active window, so focus stays where the user
        // left it.
        ShowActivated = false;
        Content = new Border
        {
            Child = _body,
            Padding = new Thickness(14, 12, 12, 12),
            Margin = new Thickness(18),
            Background = Brushes.White,
            Cursor = CornerWindow.DragCursor,
            Classes = { "popup", "notice" },
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Answer(null); };
        Closed += (_, _) =>
        {
            // Each way of closing passes through here, so Result always completes. If an answer
            // came first, TrySetResult(null) is ignored.
            _closed = true;
            _timeout.Dispose();
            _answer.TrySetResult(null);
        };
    }

    public Task<string?> Result => _answer.Task;

    /// <summary>
    /// Only the first answer sticks, because TrySetResult ignores later ones. For example, clicking
    /// Show sets "show", and the null set later in Closed changes nothing.
    /// </summary>
    private void Answer(string? id)
    {
        _answer.TrySetResult(id);
        if (!_closed) Close();
    }

    // Close when `ct` is cancelled and answer null.
    public void CloseOn(CancellationToken ct)
        => _timeout = ct.Register(() => DesktopUi.PostSafe(() => Answer(null)));

    // A strip at the top: a status icon, its text, and (when `closable`) a button that answers null.
    private Control Header(Control icon, Control text, bool closable = true)
    {
        // The button is built even when closable is false. In that case an empty Panel takes its
        // place, so the grid still fills all three columns.
        var close = new Button { Content = Ui.Glyph(Ui.Cross, Ui.Brush("Ink2"), 12, 2.4), Classes = { "close" } };
        AutomationProperties.SetAutomationId(close, "NoticeClose");
        AutomationProperties.SetName(close, "Close the notice");
        close.Click += (_, _) => Answer(null);

        var row = Ui.Columns("Auto,*,Auto", icon, text, closable ? close : new Panel());
        icon.Margin = new Thickness(0, 2, 10, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        close.VerticalAlignment = VerticalAlignment.Top;
        return row;
    }

    /// <summary>
    /// Answers "show" or "decline", or "sites" or "block" from the link, depending on FromLink.
    /// Closing the notice gives null.
    /// </summary>
    public static ToastWindow Request(NoticeModel model)
    {
        var n = new ToastWindow("Agent wallet notice");
        var text = Ui.Column(2,
            Ui.Runs((model.Host, true), (" wants to use your AI", false)),
            Ui.Text("Agent wallet", "muted", "small"));
        AutomationProperties.SetName(text, model.Host + " wants to use your AI");
        n._body.Children.Add(n.Header(Ui.Tile(Ui.Globe, background: "Sign"), text));

        var (decline, hush) = Choices(model);
        var show = Ui.Button("Show", "allow", "NoticeShow", () => n.Answer("show"), "small");
        var block = Ui.Button(decline, "deny", "NoticeDecline", () => n.Answer("decline"), "small");
        // FromLink true gives "sites", false gives "block". The link text comes from Choices.
        var blockAnswer = model.FromLink ? "sites" : "block";
        var blockMore = Ui.Link(hush, "NoticeBlock", () => n.Answer(blockAnswer));
        blockMore.HorizontalAlignment = HorizontalAlignment.Right;
        n._body.Children.Add(Ui.Columns("Auto,*", Ui.Row(8, show, block), blockMore));
        return n;
    }

    // A notice that came from a link offers "Not now" and "Block in Sites…";
    // any other offers "Decline" and "Block this site".
    public static (string decline, string hush) Choices(NoticeModel model)
    {
        return model.FromLink ? ("Not now", "Block in Sites…") : ("Decline", "Block this site");
    }

    /// <summary>
    /// Answers "once", "always" or "no". The estimate is shown through Money.Show.
    /// </summary>
    public static ToastWindow Paid(PaidModel model)
    {
        var n = new ToastWindow("Agent wallet paid fallback");
        var text = Ui.Column(3,
            Ui.Runs((model.Host, true), (" needs a paid source", false)),
            Ui.Wrap($"Use {model.SourceName} for this clip? About {Money.Show(model.Estimate)}, from your API key. {model.Why}", "muted"),
            Ui.Text("Agent wallet", "muted", "small"));
        n._body.Children.Add(n.Header(Ui.Tile(Ui.Key, background: "SignalDeep"), text));

        var once = Ui.Button("Allow once", "allow", "PaidOnce", () => n.Answer("once"), "small");
        var always = Ui.Button("Always for this site", "deny", "PaidAlways", () => n.Answer("always"), "small");
        var none = Ui.Link("No", "PaidNo", () => n.Answer("no"));
        none.HorizontalAlignment = HorizontalAlignment.Right;
        n._body.Children.Add(Ui.Columns("Auto,*", Ui.Row(8, once, always), none));
        return n;
    }

    /// <summary>
    /// With ActionText set, the button calls open with OpenPage (if open is not null) and then
    /// answers "open". Without it, only a dismissal or the timer ends the notice.
    /// </summary>
    public static ToastWindow Info(InfoModel model, Action<string>? open)
    {
        var n = new ToastWindow("Agent wallet message");
        var text = Ui.Column(3, Ui.Runs((model.Title, true)), Ui.Wrap(model.Text, "muted"));
        n._body.Children.Add(n.Header(Ui.Tile(Ui.Globe, background: "Sign"), text));
        if (model.ActionText is not null)
        {
            var act = Ui.Button(model.ActionText, "deny", "InfoAction", () => { open?.Invoke(model.OpenPage); n.Answer("open"); }, "small");
            n._body.Children.Add(act);
        }
        // The timer fires even if the user already answered. Answer then does nothing, because the
        // result is set and _closed is true.
        DispatcherTimer.RunOnce(() => n.Answer(null), TimeSpan.FromSeconds(20));  // informational: time out silently
        return n;
    }

    /// <summary>
    /// Has no choice buttons and no timer. It stays until Dismiss, CloseOn, Escape, the header's
    /// close button or a close from outside, and each of these answers null.
    /// </summary>
    public static ToastWindow Preparing(PreparingModel model)
    {
        var n = new ToastWindow("Agent wallet preparing");
        var bar = new ProgressBar { IsIndeterminate = true, Classes = { "meter" } };
        var title = Ui.Runs(("Preparing your model…", true));
        AutomationProperties.SetAutomationId(title, "NoticePreparing");
        AutomationProperties.SetName(title, "Preparing your model");
        var text = Ui.Column(4, title,
            Ui.Wrap($"Loading {string.Join(" and ", model.Sources)} for {model.Host}, so its first answer is quick.", "muted"),
            bar, Ui.Text("Agent wallet", "muted", "small"));
        n._body.Children.Add(n.Header(Ui.Tile(Ui.Screen, background: "Sign"), text));
        return n;
    }

    // Hides the notice without an answer.
    public void Dismiss() => Answer(null);
}
