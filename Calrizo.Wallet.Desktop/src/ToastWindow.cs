using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calrizo.Wallet.Desktop;

/// <summary>A small notice window at the corner of the screen.</summary>
internal sealed class ToastWindow : CornerWindow
{
    /// <summary>Satisfies <see cref="Result"/> however the window closes.</summary>
    private readonly TaskCompletionSource<string?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly StackPanel _body = new() { Spacing = 10 };
    private CancellationTokenRegistration _timeout;
    private bool _closed;

    private ToastWindow(string title) : base(352)
    {
        Title = title;
        // The notice does not take focus when shown, so it does not take input from the window the
        // user is working in. Escape only reaches it once the user focuses it.
        ShowActivated = false;
        var shell = new Border
        {
            Child = _body,
            Padding = new Thickness(14, 12, 12, 12),
            Margin = new Thickness(18),
            Background = Brushes.White,
            Cursor = DragCursor,
        };
        shell.Classes.Add("popup");
        shell.Classes.Add("notice");
        Content = shell;
        // Escape counts as closing unanswered, the same as the close button.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Answer(null); };
        // Setting _closed stops Answer from calling Close on a window that is already closed.
        // Disposing the registration stops a later cancellation from reaching this window.
        // TrySetResult(null) completes Result when the window closes by other means; if Answer
        // already set a result, this call does nothing, so the first answer wins.
        Closed += (_, _) => { _closed = true; _timeout.Dispose(); _answer.TrySetResult(null); };
    }

    /// <summary>How the user answered. Null when the window was closed rather than answered.</summary>
    public Task<string?> Result => _answer.Task;

    /// <summary>
    /// The answer is set before Close, so the null from the Closed handler cannot replace it.
    /// Repeat calls do nothing, because TrySetResult fails and _closed is true.
    /// </summary>
    private void Answer(string? id)
    {
        _answer.TrySetResult(id);
        if (!_closed) Close();
    }

    /// <summary>Closes the notice unanswered once the token is cancelled.</summary>
    public void CloseOn(CancellationToken ct) => _timeout = ct.Register(() => DesktopUi.PostSafe(() => Answer(null)));

    /// <summary>Icon, text and, when closable, the close button.</summary>
    private Control Header(Control icon, Control text, bool closable = true)
    {
        // The button is built even when not closable, but only placed in the grid when it is.
        var close = new Button { Content = Ui.Glyph(Ui.Cross, Ui.Brush("Ink2"), 12, 2.4) };
        close.Classes.Add("close");
        AutomationProperties.SetAutomationId(close, "NoticeClose");
        AutomationProperties.SetName(close, "Close the notice");
        close.Click += (_, _) => Answer(null);
        // Children fill the columns in order. The empty Panel keeps the text in the middle star
        // column when there is no close button.
        var grid = Ui.Columns("Auto,*,Auto", icon, text, closable ? close : new Panel());
        icon.Margin = new Thickness(0, 2, 10, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        close.VerticalAlignment = VerticalAlignment.Top;
        return grid;
    }

    public static ToastWindow Request(Engine.NoticeModel model)
    {
        var toast = new ToastWindow("Agent wallet notice");
        var text = Ui.Column(2,
            Ui.Runs((model.Host, true), (" wants to use your AI", false)),
            Ui.Plain("Agent wallet", "muted", "small"));
        AutomationProperties.SetName(text, $"{model.Host} wants to use your AI");
        toast._body.Children.Add(toast.Header(
            Ui.Tile(Ui.Globe, 24),
            text));

        var (declineText, blockText) = Choices(model);
        var show = Ui.Button("Show", "allow", "NoticeShow", () => toast.Answer("show"), "small");
        var decline = Ui.Button(declineText, "deny", "NoticeDecline", () => toast.Answer("decline"), "small");
        // A request that came from a link answers "sites", matching its "Block in Sites…" label.
        // Other requests answer "block".
        var block = Ui.Link(blockText, "NoticeBlock", () => toast.Answer(model.FromLink ? "sites" : "block"));
        block.HorizontalAlignment = HorizontalAlignment.Right;
        toast._body.Children.Add(Ui.Columns("Auto,*", Ui.Row(8, show, decline), block));
        return toast;
    }

    /// <summary>The labels of the decline and block choices; a request that came from a link gets softer ones.</summary>
    public static (string Decline, string Block) Choices(Engine.NoticeModel model)
        => model.FromLink ? ("Not now", "Block in Sites…") : ("Decline", "Block this site");

    /// <summary>Offers the user's named paid source rather than silently letting the backend choose.</summary>
    public static ToastWindow Paid(Engine.PaidModel model)
    {
        var toast = new ToastWindow("Agent wallet paid fallback");
        var text = Ui.Column(3,
            Ui.Runs((model.Host, true), (" needs a paid source", false)),
            Ui.Wrap($"Use {model.SourceName} for this clip? About {Money.Show(model.Estimate)}, from your API key. {model.Why}", "muted"),
            Ui.Text("Agent wallet", "muted", "small"));
        toast._body.Children.Add(toast.Header(Ui.Tile(Ui.Key, background: "SignalDeep"), text));
        var once = Ui.Button("Allow once", "allow", "PaidOnce", () => toast.Answer("once"), "small");
        var always = Ui.Button("Always for this site", "deny", "PaidAlways", () => toast.Answer("always"), "small");
        var no = Ui.Link("No", "PaidNo", () => toast.Answer("no"));
        no.HorizontalAlignment = HorizontalAlignment.Right;
        // "No" gets a line of its own: beside the two buttons it ran past the toast's edge.
        toast._body.Children.Add(Ui.Row(8, once, always));
        toast._body.Children.Add(no);
        return toast;
    }

    /// <summary>Asks whether to raise a limit that is used up.</summary>
    public static ToastWindow Raise(Engine.RaiseModel model)
    {
        var toast = new ToastWindow("Agent wallet limit");
        // Any Whose other than "wallet" gets the site's wording.
        var why = model.Whose == "wallet"
            ? $"The whole wallet's {model.Name} ({model.Now}, for all sites) is used up."
            : $"The {model.Name} of this site ({model.Now}) is used up.";
        var text = Ui.Column(3,
            Ui.Runs((model.Host, true), (" reached a limit", false)),
            Ui.Wrap($"{why} Raise it? Its calls then go on at once.", "muted"),
            Ui.Text("Agent wallet", "muted", "small"));
        AutomationProperties.SetName(text, $"{model.Host} reached a limit");
        toast._body.Children.Add(toast.Header(Ui.Tile(Ui.Gauge, background: "SignalDeep"), text));

        var choices = new WrapPanel();
        for (int i = 0; i < model.Raises.Count; i++)
        {
            // A for loop shares one variable across iterations. Without this copy, every button
            // would capture the final i (Raises.Count).
            int index = i;
            var choice = model.Raises[i];
            // Only the first choice gets the "allow" style. The answer "raise:N" carries N as an
            // index into model.Raises.
            var button = Ui.Button($"{choice.Label} → {choice.NewText}", i == 0 ? "allow" : "deny", $"RaiseLimit{i}",
                () => toast.Answer($"raise:{index}"), "small");
            // This replaces the name taken from the label, which would otherwise include the
            // arrow.
            AutomationProperties.SetName(button, $"Raise to {choice.NewText}");
            button.Margin = new Thickness(0, 0, 8, 6);
            choices.Children.Add(button);
        }
        toast._body.Children.Add(choices);

        var hand = Ui.Link("Set it in Limits…", "RaiseByHand", () => toast.Answer("limits"));
        var no = Ui.Link("No", "RaiseNo", () => toast.Answer("no"));
        no.HorizontalAlignment = HorizontalAlignment.Right;
        toast._body.Children.Add(Ui.Columns("Auto,*", hand, no));
        return toast;
    }

    /// <summary>A message that closes itself after twenty seconds; its action hands the page to <paramref name="open"/>.</summary>
    public static ToastWindow Info(Engine.InfoModel model, Action<string>? open)
    {
        var toast = new ToastWindow("Agent wallet message");
        var text = Ui.Column(3, Ui.Runs((model.Title, true)), Ui.Wrap(model.Text, "muted"));
        toast._body.Children.Add(toast.Header(
            Ui.Tile(Ui.Globe, 24),
            text));
        if (model.ActionText is not null)
        {
            // OpenPage is assumed non-null whenever ActionText is set. The page is handed over
            // before the answer, so it opens before Result completes. With a null open, only the
            // answer is given.
            var action = Ui.Button(model.ActionText, "deny", "InfoAction", () =>
            {
                open?.Invoke(model.OpenPage!);
                toast.Answer("open");
            }, "small");
            toast._body.Children.Add(action);
        }
        // If the user already answered, this later call does nothing.
        DispatcherTimer.RunOnce(() => toast.Answer(null), TimeSpan.FromSeconds(20));
        return toast;
    }

    /// <summary>Shows that a model is being loaded for a site.</summary>
    public static ToastWindow Preparing(Engine.PreparingModel model)
    {
        var toast = new ToastWindow("Agent wallet preparing");
        // Indeterminate, because the model carries no progress figures.
        var run = new ProgressBar { IsIndeterminate = true };
        run.Classes.Add("meter");
        var text = Ui.Runs(("Preparing your model…", true));
        AutomationProperties.SetAutomationId(text, "NoticePreparing");
        AutomationProperties.SetName(text, "Preparing your model");
        var body = Ui.Column(4,
            text,
            Ui.Wrap($"Loading {string.Join(" and ", model.Sources)} for {model.Host}, so its first answer is quick.", "muted"),
            run,
            Ui.Text("Agent wallet", "muted", "small"));
        toast._body.Children.Add(toast.Header(Ui.Tile(Ui.Screen), body));
        return toast;
    }

    /// <summary>Code's own close, for the paths that end the window before the user does.</summary>
    public void Dismiss() => Answer(null);
}
