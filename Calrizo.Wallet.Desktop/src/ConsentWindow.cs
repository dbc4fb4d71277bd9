using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using System.Globalization;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The consent window. Small and easy to miss is not an option: this
/// window has to be found aloud by a screen reader, checked against
/// the browser's own window by eye, and answered from the keyboard.
/// So it is a normal focusable window with an accessible name
/// (its title), and Escape declines: the safe answer must be one
/// key away.
///
/// It shows, in order: where the request came from and how it was
/// verified; one block per skill with its own tick box ("Allow" for
/// each, all on), what it is used for and the providers that can
/// serve it; the provider budget; and the check code. The window is
/// as high as it needs. The height of the screen is the limit, and
/// then the blocks scroll.
/// </summary>
internal sealed class ConsentWindow : CornerWindow
{
    private readonly ConsentModel _model;
    private readonly System.Action<string> _openSettings;
    /// <summary>
    /// Keyed by skill with ordinal comparison, one pick per model section.
    /// </summary>
    private readonly Dictionary<string, ModelPick> _picks = new(System.StringComparer.Ordinal);
    private readonly Func<string, RequestedModels, string, IReadOnlyList<ModelChoice>>? _search;
    private readonly bool _canSearch;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result never runs inside TrySetResult,
    /// which is inside a button handler or the Closed handler, while the window is still closing.
    /// </summary>
    private readonly TaskCompletionSource<ConsentAnswer> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Skills whose Allow box is unticked.
    /// </summary>
    private readonly HashSet<string> _leftOff = new();
    /// <summary>
    /// The blocks given the spot light, each with its kind colour.
    /// </summary>
    private readonly List<(Border Block, Color Colour)> _asking = new();
    private CheckBox? _siteLimits;
    private CheckBox? _checkSame;
    private readonly Button _allow;
    private decimal _budget;
    private CancellationTokenRegistration _timeout;
    private bool _closed;
    private TextBlock? _budgetText;
    private Control? _stepper;
    private const string HandedNoCheck =
        "This link came from outside the browser and the site gives no way to check it. "
        + "Allow only if you started it yourself, just now.";
    private Border? _glow;
    private DispatcherTimer? _pulse;
    private DispatcherTimer? _askPulse;
    private bool _askBright;
    private bool _glowBright;
    /// <summary>
    /// Static, so one width is kept for the whole process.
    /// </summary>
    private static double? _preferredCard;
    private const int CollapsedRows = 6;
    private Grid? _frame;
    private Action? _closeOverlay;

    /// <param name="searchModels">
    /// Searches the OpenRouter models for one block, by the query,
    /// what the site asked and the skill. May be null: the picker
    /// then has no list to offer and points to the settings.
    /// </param>
    public ConsentWindow(ConsentModel model, System.Action<string> openSettings,
        Func<string, RequestedModels, string, IReadOnlyList<ModelChoice>>? searchModels = null,
        bool canSearch = false)
        : base(600)
    {
        _model = model;
        _openSettings = openSettings;
        _search = searchModels;
        _canSearch = canSearch;
        _budget = model.Budget;
        Title = "Agent wallet consent";
        // The user must notice this, find it aloud, and answer it:
        // showing it quietly behind the browser would be worse than
        // no window.
        ShowActivated = true;
        // A width the card was resized to earlier in this run is
        // used again.
        MinWidth = 376;
        if (_preferredCard is { } kept)
        {
            // 18 * 2 adds back the page margin on both sides, which the kept card width leaves
            // out. The clamp bounds match the window's: 340 + 36 = 376 = MinWidth, and 924 + 36 =
            // 960 = MaxWidth.
            Width = Math.Clamp(kept, 340, 924) + 18 * 2;
        }
        MaxWidth = 960;

        // _allow is created before the footer and the body, because CheckBlock's handler and
        // FillModels both call UpdateAllow, which reads it.
        _allow = Ui.Button(model.PausedNote is null ? "Allow" : "Resume", "allow",
            "ConsentAllow", () => Answer(true));
        var decline = Ui.Button("Decline", "deny", "ConsentDecline", () => Answer(false));
        var page = new Border { Margin = new Thickness(18), ClipToBounds = true };
        page.Classes.Add("popup");
        var content = new DockPanel();
        // The title strip and the footer are docked first, so the
        // body fills only what is left between them.
        var bar = TitleBar();
        DockPanel.SetDock(bar, Dock.Top);
        content.Children.Add(bar);
        // The footer is built before the body. It creates _checkSame, and each model section's
        // FillModels calls UpdateAllow while the body is being built, so the code box must already
        // exist by then.
        var footer = Footer(decline);
        DockPanel.SetDock(footer, Dock.Bottom);
        content.Children.Add(footer);
        // The body goes in a scroller. Without one, the blocks are
        // laid out at their full height and anything past the bottom
        // edge cannot be reached at all. The header and the footer
        // stay; what does not fit scrolls, and a shadow says there
        // is more below.
        var scroll = new ScrollViewer
        {
            Content = Body(),
            // Room for what does not fit: the frame, the title strip
            // and the footer with its buttons.
            MaxHeight = Math.Max(240, WorkingHeight - 300),
            HorizontalScrollBarVisibility =
                Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        // It is not hit-testable, so pointer presses and the wheel go through to the scroller
        // beneath it.
        var fade = new Border
        {
            Height = 40, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 12, 0),
            IsHitTestVisible = false, IsVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Colors.Transparent, 0), new GradientStop(Colors.White, 1) }
            }
        };
        // The shadow shows only while more than 1 unit of content is still below the viewport. The
        // tolerance keeps rounding at the very bottom from leaving it on.
        scroll.ScrollChanged += (_, _) => fade.IsVisible =
            scroll.Extent.Height - scroll.Viewport.Height - scroll.Offset.Y > 1;
        // The fade lies over the scroller in the same cell. The scroller's cap is the working
        // height less 300, with a floor of 240: 1040 gives 740, and a 500 high area gives 240.
        var bodyHost = new Grid();
        bodyHost.Children.Add(scroll);
        bodyHost.Children.Add(fade);
        content.Children.Add(bodyHost);
        page.Child = content;
        // A grip on each side edge: the card can be made wider or
        // narrower from either side.
        _frame = new Grid();
        _frame.Children.Add(page);
        _frame.Children.Add(EdgeGrip(left: true));
        _frame.Children.Add(EdgeGrip(left: false));
        Content = _frame;
        // This runs once after every block exists, so Allow starts in the right state even when no
        // model section has called UpdateAllow.
        UpdateAllow();

        KeyDown += (_, e) =>
        {
            // Escape declines (or closes the model picker first).
            // Enter and Space reaching the window are swallowed, so a
            // stray key press never answers.
            if (e.Key == Key.Escape) { e.Handled = true; if (_closeOverlay is { } close) close(); else Answer(false); }
            else if (e.Key is Key.Enter or Key.Space) e.Handled = true;
        };
        Opened += (_, _) =>
        {
            // Activating and focusing on open puts the keyboard here, so Escape reaches the
            // KeyDown handler straight away.
            Activate();
            Focus();
        };
        // Closing by any means other than the buttons (Alt+F4, the
        // window menu, the application shutting down) is a decline.
        Closed += (_, _) =>
        {
            // _closed stops Answer and the timeout from calling Close on a window that is already
            // closed. Disposing _timeout keeps the token from posting a close after this.
            _closed = true;
            _timeout.Dispose();
            _answer.TrySetResult(ConsentAnswer.Declined);
        };
    }

    /// <summary>
    /// A grip on one side, running the full height of the card.
    /// Dragging it moves that edge and leaves the other in place.
    /// </summary>
    private Control EdgeGrip(bool left)
    {
        // The 18 margin puts the grip on the card's own edge, inside the margin the page has in
        // the frame.
        var grip = new Border
        {
            Width = 6, Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.SizeWestEast),
            HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Margin = left ? new Thickness(18, 0, 0, 0) : new Thickness(0, 0, 18, 0)
        };
        AutomationProperties.SetAutomationId(grip, left ? "ConsentGripLeft" : "ConsentGripRight");
        var startX = 0;
        var startWidth = 0.0;
        var startPosition = new PixelPoint();
        // Where the screen position of the pointer cannot be read,
        // it is worked out from the position in the window instead.
        int AtX(PointerEventArgs e) => ScreenArea.CursorX()
            ?? PointToScreen(e.GetPosition(this)).X;
        grip.PointerPressed += (_, e) =>
        {
            // Only the left button starts a resize.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            // Capture keeps the moves coming to this grip when the pointer leaves its 6 wide strip
            // during a fast drag. The move and release handlers ignore any pointer this grip has
            // not captured.
            e.Pointer.Capture(grip);
            startX = AtX(e);
            startWidth = Width;
            startPosition = Frame() is { } f ? f.Position : Position;
            Detach();
        };
        grip.PointerMoved += (_, e) =>
        {
            if (e.Pointer.Captured != grip) return;
            // Screen pixels to layout units.
            var delta = (AtX(e) - startX) / RenderScaling;
            // The width never goes below MinWidth, nor past MaxWidth or the screen's working
            // width, whichever is less.
            var width = Math.Clamp(left ? startWidth - delta : startWidth + delta, MinWidth,
                Math.Min(MaxWidth, WorkingWidth));
            Width = width;
            // The right edge holds still: the window grows (or
            // shrinks) leftwards, from where it is (Detach).
            if (left)
                Position = new PixelPoint(
                    startPosition.X + (int)Math.Round((startWidth - width) * RenderScaling),
                    startPosition.Y);
        };
        grip.PointerReleased += (_, e) =>
        {
            if (e.Pointer.Captured != grip) return;
            e.Pointer.Capture(null);
            // Kept within this run: the next window opens at the
            // width this one was given.
            _preferredCard = Width - 36;
        };
        return grip;
    }

    public Task<ConsentAnswer> Result => _answer.Task;

    /// <summary>Closes the window when the ask stops waiting for it.</summary>
    public void CloseOn(CancellationToken ct)
        => _timeout = ct.Register(() =>
        {
            // Registered callbacks are not marshalled to the UI
            // thread by themselves.
            DesktopUi.PostSafe(() =>
            {
                // If the user answered first, this does nothing and their answer stands.
                _answer.TrySetResult(ConsentAnswer.Declined);
                if (!_closed) Close();
            });
        });

    /// <summary>
    /// The result is set before the window closes, because Closed also offers a decline and only
    /// the first TrySetResult counts. UseSiteLimits is true when there is no limits box or it is
    /// ticked. CheckConfirmed is true only with a ticked code box. Each model list is copied, so
    /// ticks changed later do not alter the answer. Models is null when no section asks for models.
    /// </summary>
    private void Answer(bool allow)
    {
        // TrySetResult: the other way is the timer closing the window.
        _answer.TrySetResult(allow
            ? new ConsentAnswer(Allow: true,
                Budget: _budget,
                AutoDecide: _model.AutoDecide,
                LeftOff: _leftOff.ToList(),
                Models: _picks.Count == 0 ? null
                    : _picks.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value.Order.ToList(),
                        System.StringComparer.Ordinal),
                ShowNames: _model.ShowModelNames,
                UseSiteLimits: _siteLimits?.IsChecked != false,
                CheckConfirmed: _checkSame?.IsChecked == true)
            : ConsentAnswer.Declined);
        // Close raises Closed. Its TrySetResult then finds the answer already set and does
        // nothing.
        if (!_closed) Close();
    }

    /// <summary>
    /// The check code and a tick to confirm it matches the site's
    /// page, or, when the site gives no way to check, a warning in
    /// its place (worded differently for a link handed over from
    /// outside the browser).
    /// </summary>
    private Control CheckBlock(string code)
    {
        var text = new TextBlock
        {
            Text = code, FontSize = 30, FontWeight = FontWeight.Bold, LetterSpacing = 6,
            FontFamily = new FontFamily("Cascadia Mono, Menlo, Consolas, DejaVu Sans Mono, Liberation Mono, monospace"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        AutomationProperties.SetAutomationId(text, "ConsentCheckCode");
        // The code doubles as the accessible name, so a screen reader reads it aloud for
        // comparing.
        AutomationProperties.SetName(text, code);
        var label = Ui.Column(2, Ui.Text("Check code", "strong"), text);
        var right = Ui.Column(6);
        right.Margin = new Thickness(14, 0, 0, 0);
        if (_model.CheckRequired)
        {
            right.Children.Add(Ui.Wrap("The page where you pressed Connect shows the same code. If you did not just press Connect on this site yourself, Decline.",
                "muted", "small"));
            // _checkSame is assigned before Glow is built. RefreshGlow treats a missing box as
            // confirmed and would leave the frame dark.
            _checkSame = new CheckBox
            {
                Content = Ui.Wrap("The code is the same on the site's page"), FontSize = 14
            };
            AutomationProperties.SetAutomationId(_checkSame, "ConsentCheckSame");
            AutomationProperties.SetName(_checkSame, "The code is the same on the site's page");
            _checkSame.IsCheckedChanged += (_, _) => { UpdateAllow(); RefreshGlow(); };
            // The tick sits in a pulsing frame until it is ticked.
            right.Children.Add(Glow(_checkSame));
        }
        else
        {
            var note = Ui.Wrap(_model.Handed ? HandedNoCheck
                : "This site gives no way to check that you started this connection. Allow only if you pressed Connect on its page a moment ago.", "strong", "small");
            AutomationProperties.SetAutomationId(note, "ConsentNoCheck");
            right.Children.Add(note);
        }
        return Ui.Box("field", Ui.Columns("Auto,*", label, right));
    }

    /// <summary>
    /// A one-line note that a link came from outside the browser on
    /// this computer: from another device, or pasted by hand.
    /// </summary>
    private Control HandedNotice()
    {
        var text = Ui.Wrap(
            "This link did not come through the browser on this computer. It came from another device or was pasted by hand: check the code.",
            "strong", "small");
        AutomationProperties.SetAutomationId(text, "ConsentHanded");
        return Ui.Box("field", text);
    }

    private Control Glow(CheckBox tick)
    {
        var time = System.TimeSpan.FromMilliseconds(500);
        _glow = new Border
        {
            Padding = new Thickness(8, 5, 10, 5),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            Child = tick,
            Transitions =
            [
                new BoxShadowsTransition { Property = Border.BoxShadowProperty, Duration = time, Easing = new Avalonia.Animation.Easings.SineEaseInOut() },
                new BrushTransition { Property = Border.BorderBrushProperty, Duration = time, Easing = new Avalonia.Animation.Easings.SineEaseInOut() },
                new BrushTransition { Property = Border.BackgroundProperty, Duration = time, Easing = new Avalonia.Animation.Easings.SineEaseInOut() }
            ]
        };
        // The timer flips brightness every 500 ms, the same length as each transition, so every
        // swing runs in full before the next begins.
        _pulse = new DispatcherTimer { Interval = time };
        _pulse.Tick += (_, _) => { _glowBright = !_glowBright; ShowGlow(); };
        // A running DispatcherTimer keeps ticking on the UI thread, so it is stopped with the
        // window.
        Closed += (_, _) => _pulse.Stop();
        RefreshGlow();
        return _glow;
    }

    private void RefreshGlow()
    {
        if (_glow is null || _pulse is null) return;
        // A confirmed code, or no code box at all, stops the pulse and leaves the frame dim.
        if (_checkSame is null || _checkSame.IsChecked == true)
        {
            _pulse.Stop();
            _glowBright = false;
        }
        else if (!_pulse.IsEnabled)
        {
            // Starting bright means the first tick dims it. Starting only when stopped keeps
            // repeated changes from restarting the beat.
            _glowBright = true;
            _pulse.Start();
        }
        ShowGlow();
    }
    private void ShowGlow()
    {
        if (_glow is null) return;
        // The frame is cleared as soon as the box is ticked, whatever phase the timer was in.
        if (_checkSame is null || _checkSame.IsChecked == true)
        {
            _glow.BoxShadow = default;
            _glow.BorderBrush = Brushes.Transparent;
            _glow.Background = Brushes.Transparent;
            return;
        }
        var bright = _glowBright;
        _glow.BoxShadow = new BoxShadows(new BoxShadow
        {
            Blur = bright ? 22 : 8, Spread = bright ? 2 : 0,
            Color = Color.FromArgb((byte)(bright ? 215 : 85), 0xFF, 0xA8, 0x28)
        });
        _glow.BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(bright ? 255 : 120), 0xFF, 0xB0, 0x30));
        _glow.Background = new SolidColorBrush(Color.FromArgb((byte)(bright ? 42 : 14), 0xFF, 0xB0, 0x30));
    }

    /// <summary>
    /// A strip across the top of the floating card: the mark on the
    /// left, the title, and a close button. A titled strip is the
    /// ordinary way of saying "this whole card can be dragged".
    /// </summary>
    private Control TitleBar()
    {
        var logo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(
                new System.Uri("avares://Calrizo.Wallet/Assets/icon-192.png"))),
            Width = 18, Height = 18, Margin = new Thickness(0, 0, 8, 0)
        };
        var close = new Button
        {
            Content = Ui.Glyph(Ui.Cross, Ui.Brush("Ink2"), 12, 2.4),
            Classes = { "close" }
        };
        AutomationProperties.SetAutomationId(close, "ConsentClose");
        AutomationProperties.SetName(close, "Close and decline");
        // Closing this way is a decline: a window closed without an
        // answer must come out the way nothing was allowed.
        close.Click += (_, _) => Answer(false);
        // The close button is left out of the Tab order. From the keyboard, Escape and Decline
        // give the same answer.
        close.IsTabStop = false;
        var bar = new Border
        {
            Padding = new Thickness(14, 8, 8, 8),
            BorderBrush = Ui.Brush("WinRule"), BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.White,
            Child = Ui.Columns("Auto,*,Auto",
                logo, Ui.Plain("Agent wallet", "label"), close)
        };
        // The strip is where the card is dragged from.
        bar.Cursor = DragCursor;
        return bar;
    }

    /// <summary>What the card is about, before the list it is in.</summary>
    /// <returns>The whole body, one block per skill.</returns>
    private Control Body()
    {
        var body = new StackPanel { Spacing = 10, Margin = new Thickness(16, 14) };

        var name = Ui.Text(_model.Host, "hostmono");
        // A request that came from a link shows no trust line, only the host.
        var trust = _model.FromLink ? null
            : _model.Secure ? Ui.Row(4, Ui.InkCheck(14), Ui.Text("verified", "small", "strong"))
            : Ui.Row(4, Ui.Text("local test page (http)", "muted", "small"));
        // Index 1 is the "verified" text in the Secure row built above. A change to that row's
        // children must keep it there.
        if (trust is not null && _model.Secure) ((TextBlock)trust.Children[1]).Foreground = Ui.Brush("Sign");
        var headText = trust is null ? Ui.Column(3, name) : Ui.Column(3, name, trust);
        headText.Margin = new Thickness(9, 0, 6, 0);
        var aside = Ui.Row(4);
        if (_model.PausedNote is not null) aside.Children.Add(Ui.Chip("paused", "outline"));
        var head = Ui.Columns("Auto,*,Auto",
            Ui.Tile(Ui.Globe, 28, "Sign"),
            headText, aside);
        AutomationProperties.SetName(head, _model.Host);
        body.Children.Add(head);

        if (_model.Handed) body.Children.Add(HandedNotice());
        body.Children.Add(Ui.Box("field", Expandable(_model.Summary, null, "ConsentPurpose")));
        if (_model.PausedNote is { } note)
        {
            var replay = Ui.Wrap($"You allowed this site before. {note}. Resume it?", "strong");
            AutomationProperties.SetAutomationId(replay, "ConsentPaused");
            body.Children.Add(replay);
        }

        // Every skill the site asked, new ones first and those
        // allowed before last. On a tie the sort keeps the site's
        // own order.
        var rows = _model.Rows.OrderBy(r => r.AlreadyAllowed ? 1 : 0).ToList();
        // True when at least one row was allowed before. Only then are the rows not yet allowed
        // given the spot light.
        var anyAllowedBefore = rows.Any(r => r.AlreadyAllowed);
        // One line naming every skill asked for, each in the colour
        // of its kind.
        var tally = new WrapPanel { Orientation = Orientation.Horizontal };
        var heading = Ui.Text($"Asks for {rows.Count}:", "label");
        heading.VerticalAlignment = VerticalAlignment.Center;
        heading.Margin = new Thickness(0, 0, 8, 4);
        AutomationProperties.SetAutomationId(heading, "ConsentAsksFor");
        tally.Children.Add(heading);
        foreach (var row in rows)
        {
            // A skill with no known kind gets an empty class, so its chip has no kind accent.
            var chip = Ui.Chip(row.SkillName, KindClass(row.Skill) ?? "");
            chip.Margin = new Thickness(0, 0, 5, 4);
            tally.Children.Add(chip);
        }
        body.Children.Add(tally);
        for (var i = 0; i < rows.Count; i++)
        {
            // Numbers start at 1 and follow the sorted order, new skills first.
            var row = SkillRow(rows[i], i + 1);
            // When some skills were allowed before, the new ones are
            // what is being asked about: they are brought forward.
            if (anyAllowedBefore && !rows[i].AlreadyAllowed && row is Border rowBox) AskForAttention(rowBox, rows[i].Skill);
            body.Children.Add(row);
        }
        if (_model.Limits is { } asked) body.Children.Add(LimitsBlock(asked));
        body.Children.Add(BudgetLine());
        return body;
    }

    /// <summary>
    /// The accent shared by a skill's asking block and its chip in
    /// the list of what the site asks for.
    /// </summary>
    private static string? KindClass(string skill) => skill switch
    {
        "text.generate" => "kind-text",
        "image.generate" => "kind-picture",
        var s when s.StartsWith("audio.", System.StringComparison.Ordinal) => "kind-speech",
        _ => null
    };

    /// <summary>The colour itself, for the spot light drawn around one: the same hue as the word's clothes in the request.</summary>
    private static Color KindColor(string skill) => KindClass(skill) switch
    {
        "kind-text" => Color.Parse("#4a74d1"),
        "kind-picture" => Color.Parse("#d4504c"),
        "kind-speech" => Color.Parse("#3d9a62"),
        _ => Color.Parse("#c8401c")
    };

    /// <summary>
    /// Brings a block out of the list with a pulsing spot light in
    /// the colour of its kind.
    /// </summary>
    private void AskForAttention(Border block, string skill)
    {
        // The spot light swings every 1400 ms, matching its transition.
        var time = System.TimeSpan.FromMilliseconds(1400);
        block.Transitions = [new BoxShadowsTransition { Property = Border.BoxShadowProperty,
            Duration = time, Easing = new Avalonia.Animation.Easings.SineEaseInOut() }];
        AutomationProperties.SetHelpText(block, "Not allowed yet");
        _asking.Add((block, KindColor(skill)));
        // One timer drives every block's spot light. It is created with the first block and
        // started only once the window opens, so all blocks pulse together.
        if (_askPulse is null)
        {
            _askPulse = new DispatcherTimer { Interval = time };
            _askPulse.Tick += (_, _) => { _askBright = !_askBright; ShowAsking(); };
            Opened += (_, _) => _askPulse.Start();
            Closed += (_, _) => _askPulse.Stop();
        }
        ShowAsking();
    }

    private void ShowAsking()
    {
        // Each block keeps its own kind colour. Only alpha, blur and spread change between the two
        // phases.
        foreach (var (block, colour) in _asking)
            block.BoxShadow = new BoxShadows(new BoxShadow
            {
                Blur = _askBright ? 28 : 10, Spread = _askBright ? 5 : 1,
                Color = Color.FromArgb((byte)(_askBright ? 210 : 60), colour.R, colour.G, colour.B)
            });
    }

    private static Control NumberBadge(int number)
    {
        var badge = new Border
        {
            Child = new TextBlock
            {
                Text = number.ToString(CultureInfo.InvariantCulture),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            },
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Classes.Add("number");
        return badge;
    }

    /// <summary>
    /// One skill the site asked for, as its own framed block: its
    /// number, what it is, its own tick box (every box starts
    /// ticked), and how the wallet can serve it.
    /// </summary>
    private Control SkillRow(ConsentRow row, int number)
    {
        var panel = new StackPanel { Spacing = 4 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var badge = NumberBadge(number);
        AutomationProperties.SetAutomationId(((Border)badge).Child!, "ConsentNumber-" + row.Skill);
        head.Children.Add(badge);
        var title = Ui.Text(row.SkillName, "strong");
        title.Classes.Add("headtitle");
        title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(title);
        if (!row.Required) head.Children.Add(Ui.Chip("Optional", ""));
        if (row.AlreadyAllowed)
        {
            var allowed = Ui.Chip("already allowed", "allowed");
            AutomationProperties.SetAutomationId(allowed.Child!, "ConsentAllowed-" + row.Skill);
            head.Children.Add(allowed);
        }
        // Only a skill that can be served gets a tick box, so only such a skill can end up in
        // _leftOff. A skill that cannot be served is handled by UpdateAllow's own check.
        CheckBox? include = null;
        if (row.CanServe)
        {
            include = new CheckBox { IsChecked = true, MinWidth = 0, Content = "Allow", VerticalAlignment = VerticalAlignment.Center };
            include.Classes.Add("headallow");
            AutomationProperties.SetName(include, "Allow " + row.SkillName);
            AutomationProperties.SetAutomationId(include, "ConsentInclude-" + row.Skill);
            include.IsCheckedChanged += (_, _) =>
            {
                // Answer sends _leftOff as LeftOff, and UpdateAllow blocks Allow while a required
                // skill is in it.
                if (include.IsChecked == true) _leftOff.Remove(row.Skill);
                else _leftOff.Add(row.Skill);
                // A left off block is dimmed to 0.6 but stays readable and can be ticked again.
                panel.Opacity = include.IsChecked == true ? 1 : 0.6;
                UpdateAllow();
            };
        }
        head.VerticalAlignment = VerticalAlignment.Center;
        Control top = include is not null ? Ui.Columns("*,Auto", head, include) : head;
        top.VerticalAlignment = VerticalAlignment.Center;
        var header = Kind(new Border { Child = top }, row.Skill);
        header.Classes.Add("blockhead");
        // A skill with models gets the model list instead of the source lines and the "why?"
        // panel. Its header, with the Allow box, is the same.
        if (row.Models is not null) return ModelRow(row, panel, header);
        var why = Ui.Link("why?", "ConsentWhy-" + row.Skill, () => { });
        why.HorizontalAlignment = HorizontalAlignment.Right;
        if (!row.CanServe)
        {
            // "No providers at all" is the blank-wallet message and
            // is shown as it is; otherwise the reason is worded here.
            var reason = row.Why.StartsWith("No ", System.StringComparison.Ordinal)
                ? row.Why
                : row.Required ? "None of your sources can do this, and the site needs it."
                : "None of your sources can do this. It is optional: it will be left off.";
            panel.Children.Add(Ui.Wrap(reason, "muted"));
            panel.Children.Add(Ui.Link("Add a model or a key…", "ConsentFix", () => _openSettings("add-model")));
        }
        else
        {
            // One line per source that can serve the skill, with its
            // languages when the sources differ in them.
            var lines = RouteGroup.Of(row.Routes);
            foreach (var group in lines)
            {
                var route = group.Route;
                var chain = Ui.Glyph(Ui.Arrow, Ui.Brush("Muted"), 14, 2);
                var source = Ui.Glyph(route.Where == "API key"
                    ? Ui.Key
                    : Ui.Screen, Ui.Brush("Ink2"), 14, 2);
                var worded = Ui.Wrap(route.SourceName, "strong");
                worded.FontSize = 14;
                chain.Margin = new Thickness(0, 0, 6, 0);
                source.Margin = new Thickness(0, 0, 6, 0);
                var fit = route.Fits ? Ui.InkCheck(15) : (Control)new Panel();
                fit.Margin = new Thickness(6, 0, 0, 0);
                var where = Ui.Columns("Auto,Auto,*,Auto", chain, source, worded, fit);
                // Languages are named only when there are two or more lines.
                var summary = route.Where + " · " + (route.Paid ? "paid" : "free")
                    + (lines.Count > 1 && group.Languages.Count > 0
                        ? " · " + string.Join(", ", group.Languages.Select(Vocabulary.LanguageName)) : "");
                var line = Ui.Column(2, where, Ui.Wrap(summary, "muted", "small"));
                // How well this route covers the request, when there
                // is something to say about it.
                if (route.Detail is { Length: > 0 } detail) line.Children.Add(Ui.Wrap(detail, "muted", "small"));
                // Everything under the first line is indented 20, under the name line.
                foreach (var extra in line.Children.Skip(1)) extra.Margin = new Thickness(20, 0, 0, 0);
                panel.Children.Add(line);
            }
        }
        var details = new StackPanel { Spacing = 6, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };
        // A thin rule between the source lines and the permission
        // tags: the tags below are what this skill is permitted, the
        // lines above are who could serve it.
        details.Children.Add(new Border
        {
            Height = 1, Background = Ui.Brush("Rule"),
            Margin = new Thickness(0, 2)
        });
        var grants = new WrapPanel { Orientation = Orientation.Horizontal };
        grants.Children.Add(TagBox("skill", row.Skill));
        if (row.Languages.Count > 0) grants.Children.Add(TagBox("languages", string.Join(", ", row.Languages)));
        // Every distinct place the routes above can use: this device
        // and, when one serves the skill, an API key.
        grants.Children.Add(TagBox("runs", string.Join(", ",
            row.Routes.Select(r => r.Where == "API key" ? "api-key" : "this-device").Distinct())));
        details.Children.Add(grants);
        details.Children.Add(Ui.Wrap(row.Why, "muted"));
        panel.Children.Add(why);
        panel.Children.Add(details);
        why.Click += (_, _) =>
        {
            // The same link opens and folds the details, and its text follows.
            details.IsVisible = !details.IsVisible;
            ((TextBlock)why.Content!).Text = details.IsVisible ? "hide" : "why?";
        };
        // A skill that cannot be served is announced in colour too.
        var block = Block(header, panel, row.Skill);
        if (!row.CanServe) block.BorderBrush = Ui.Brush("Signal");
        return block;
    }

    /// <summary>One asking block: its header band and its body stacked with no gap between.</summary>
    private static Border Block(Border header, StackPanel body, string skill)
    {
        // The block sets the body margin itself, overwriting any margin given before.
        body.Margin = new Thickness(10, 8, 10, 9);
        var block = Kind(new Border { Child = Ui.Column(0, header, body) }, skill);
        block.Classes.Add("block");
        return block;
    }

    /// <summary>
    /// The kind class is added when the skill has one. The same box is returned, so the call can
    /// wrap a constructor.
    /// </summary>
    private static T Kind<T>(T box, string skill) where T : StyledElement
    {
        var kind = KindClass(skill);
        if (kind is not null) box.Classes.Add(kind);
        return box;
    }

    /// <summary>One permission: "key" then "value" on a mono tag.</summary>
    private static Control TagBox(string key, string value)
    {
        var text = new TextBlock();
        text.Inlines!.Add(new Run(key + " ")
            { FontFamily = (FontFamily)Application.Current!.FindResource("Mono")!, Foreground = Ui.Brush("Sign"), FontSize = 11.5 });
        text.Inlines!.Add(new Run(value) { FontSize = 12, Foreground = Ui.Brush("Ink2") });
        var tag = Ui.Box("tag", text);
        tag.Margin = new Thickness(0, 0, 5, 4);
        return tag;
    }

    private Control BudgetLine()
    {
        // _budgetText must be set before UpdateBudget, which returns early while it is null.
        var value = _budgetText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        UpdateBudget();
        var change = Ui.Link("change", "ConsentBudgetChange", () =>
        {
            if (_stepper is not null) _stepper.IsVisible = !_stepper.IsVisible;
        });
        var down = Ui.Button("", "deny", "ConsentBudgetDown", () => Step(-1), "square");
        down.Content = Ui.Glyph(Ui.Minus, Ui.Brush("Ink"), 14, 2.2);
        AutomationProperties.SetName(down, "Lower the budget");
        var up = Ui.Button("", "deny", "ConsentBudgetUp", () => Step(+1), "square");
        up.Content = Ui.Glyph(Ui.Plus, Ui.Brush("Ink"), 14, 2.2);
        AutomationProperties.SetName(up, "Raise the budget");
        _stepper = Ui.Row(8, down, up);
        _stepper.IsVisible = false; // Opened only by "change".
        return Ui.Column(6,
            Ui.Text("How much may this site spend?", "strong"),
            Ui.Row(6, value, Ui.Text("·", "muted"), change),
            _stepper);
    }

    private void Step(int direction)
    {
        // Money.StepUp and StepDown choose the next value. This only keeps the result and redraws.
        _budget = direction > 0 ? Money.StepUp(_budget) : Money.StepDown(_budget);
        UpdateBudget();
    }

    private void UpdateBudget()
    {
        if (_budgetText is null) return;
        // A budget set before keeps showing beside the new value
        // once the owner steps it (ConsentModel.BudgetBefore).
        _budgetText.Inlines!.Clear();
        // The before and after form shows only while the budget differs from BudgetBefore. Stepped
        // back to that value, it reads "Up to" again.
        if (_model.BudgetBefore is { } before && before != _budget)
            _budgetText.Inlines!.Add(new Run("Budget " + Money.Show(before) + " → "));
        else _budgetText.Inlines!.Add(new Run("Up to "));
        _budgetText.Inlines!.Add(new Run(Money.Show(_budget))
        {
            FontFamily = Ui.SignFace, FontWeight = FontWeight.Bold, FontSize = 17
        });
        _budgetText.Inlines!.Add(new Run(" per session"));
        // Named as one line: a screen reader would otherwise read
        // the runs separately.
        AutomationProperties.SetName(_budgetText, "Up to " + Money.Show(_budget) + " per session");
    }


    private Control Footer(Button decline)
    {
        var setup = Ui.Link("Detailed settings…", "ConsentDetails", () => _openSettings("sites"), true);
        // Decline before Allow: this window's answer has a default
        // and it is not Allow.
        var answers = Ui.Row(8, decline, _allow);
        // The check block sits in the footer, outside the scroller, so the code and its tick stay
        // in view next to Allow however long the body is.
        Control lines = _model.CheckCode is { } code
            ? Ui.Column(12, CheckBlock(code), Ui.Columns("Auto,*", setup, answers))
            : Ui.Columns("Auto,*", setup, answers);
        answers.HorizontalAlignment = HorizontalAlignment.Right;
        return new Border
        {
            Padding = new Thickness(14, 10), Background = Ui.Brush("WinBar"),
            BorderBrush = Ui.Brush("WinRule"), BorderThickness = new Thickness(0, 1, 0, 0),
            Child = lines
        };
    }

    /// <summary>
    /// The invariant "N0" format shows 12000 as "12,000" on every system locale.
    /// </summary>
    private static string Number(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A text cut to two lines, with "More" to show the whole of it
    /// (or the longer text, when one is given) in a scroller, and
    /// "Less" to fold it again. "More" shows only when there is more.
    /// </summary>
    private static Control Expandable(string shown, string? whole, string id)
    {
        var text = Ui.Wrap(shown);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.MaxLines = 2;
        AutomationProperties.SetAutomationId(text, id);
        var scroll = new ScrollViewer
        {
            Content = text,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        var more = Ui.Link("More", id + "More", () => { });
        more.HorizontalAlignment = HorizontalAlignment.Right;
        // With a longer text, More shows from the start, and the size check below leaves it alone.
        var longer = whole is not null && !string.Equals(whole, shown, System.StringComparison.Ordinal);
        more.IsVisible = longer;
        var open = false;
        more.Click += (_, _) =>
        {
            open = !open;
            if (open)
            {
                text.Text = whole ?? shown;
                // MaxLines 0 removes the line limit.
                text.MaxLines = 0;
                text.TextTrimming = TextTrimming.None;
                // About seventeen lines, then the text scrolls.
                scroll.MaxHeight = Math.Round(text.FontSize * 1.45 * 17);
                scroll.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            }
            else
            {
                text.Text = shown;
                text.MaxLines = 2;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                scroll.MaxHeight = double.PositiveInfinity;
                scroll.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
                // Folding resets the scroll, so the next opening starts at the top.
                scroll.Offset = default;
            }
            ((TextBlock)more.Content!).Text = open ? "Less" : "More";
        };
        // Without a longer text, "More" shows only when the short one
        // does not fit in its two lines.
        text.SizeChanged += (_, _) =>
        {
            // There is nothing to measure until layout gives the text a width.
            if (open || longer || text.Bounds.Width <= 0) return;
            // A separate probe is measured twice at the same width, once free and once cut to two
            // lines. More shows only when the free height is over 1 unit taller, which keeps
            // rounding from showing it.
            var probe = new TextBlock
            {
                Text = shown, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontWeight = text.FontWeight, FontSize = text.FontSize, FontFamily = text.FontFamily
            };
            probe.Measure(new Size(text.Bounds.Width, double.PositiveInfinity));
            var full = probe.DesiredSize.Height;
            probe.MaxLines = 2;
            probe.Measure(new Size(text.Bounds.Width, double.PositiveInfinity));
            more.IsVisible = full > probe.DesiredSize.Height + 1;
        };
        return Ui.Column(4, scroll, more);
    }

    /// <summary>
    /// One skill whose site asks for models: what the site means to
    /// do with them, what it wants in a model, what is missing, and
    /// the list of your models to tick, with a way to add more.
    /// </summary>
    private Control ModelRow(ConsentRow row, StackPanel panel, Border header)
    {
        var section = row.Models!;
        var spec = section.Spec;
        var pick = new ModelPick(section)
        {
            Required = row.Required
        };

        // Order starts with the section's ticked choices, in the section's own order.
        foreach (var choice in section.Choices)
        {
            pick.Known[choice.Key] = choice;
            if (choice.Checked) pick.Order.Add(choice.Key);
        }
        // The pick is keyed by skill, and Answer sends its Order under that key.
        _picks[row.Skill] = pick;
        // Ticked models first, in their order; then by fit, then
        // required before recommended before the rest.
        var shelf = pick.Known.Values
            .OrderBy(c => pick.Order.Contains(c.Key) ? pick.Order.IndexOf(c.Key) : int.MaxValue)
            .ThenBy(c => c.Fit)
            .ThenBy(c => c.Role == ModelRole.Required ? 0 : c.Role == ModelRole.Recommended ? 1 : 2)
            .ToList();
        // Shelf keeps this order, and models added later go on its end. Featured takes at most
        // CollapsedRows (6) of the qualifying models, then every ticked one, so with 8 ticked all
        // 8 show.
        pick.Shelf.AddRange(shelf.Select(c => c.Key));
        // The first few that are ticked, named by the site or fitting
        // at all are shown; the rest wait behind "Show more".
        foreach (var choice in shelf
            .Where(c => pick.Order.Contains(c.Key) || c.Role != ModelRole.Optional || c.Fit != Engine.FitState.None)
            .Take(CollapsedRows))
            pick.Featured.Add(choice.Key);
        // Ticked models always show.
        foreach (var key in pick.Order) pick.Featured.Add(key);
        // Examples: Min 1 and Max 1 give "one model". Min 3 and Max 3 give "3 different models".
        // Min 2 and Max 4 give "2 to 4 different models".
        var wanted = spec.Min == spec.Max ? spec.Min == 1 ? "one model" : Number(spec.Min) + " different models"
            : Number(spec.Min) + " to " + Number(spec.Max) + " different models";
        var what = spec.Why ?? "The site uses " + wanted + ".";
        // At most six recommended names are listed. With 9, the sentence ends "and 3 more".
        var summary = "It uses " + wanted + (spec.ByVendor ? ", from different companies where possible" : "") + "."
            + (spec.Require.Count > 0 ? " It cannot work without " + string.Join(", ", spec.Require.Select(w => string.Join(" or ", w.AnyOf))) + "." : "")
            + (spec.Recommend.Count > 0 ? " It recommends " + string.Join(", ", spec.Recommend.Take(6)) + (spec.Recommend.Count > 6 ? " and " + Number(spec.Recommend.Count - 6) + " more" : "") + "." : "")
            + " You choose which of your models it gets; it never sees the others.";
        // The text behind More is the short reason, then the site's longer reason or a sentence
        // saying it gave none, then the summary above.
        var whole = what + "\n\n" + (spec.WhyLong
            ?? ("The site did not say more. It asks for " + wanted + (spec.ByVendor ? ", from different companies where possible" : "") + "."))
            + "\n\n" + summary;

        panel.Children.Add(Ui.Box("field", Expandable(what, whole, pick.Id("ConsentModelsWhy"))));
        if (NeedsChips(spec, pick.Id("ConsentModelsNeeds")) is { } chips) panel.Children.Add(chips);
        if (section.MissingRequired.Count > 0 || section.Shortfall is not null)
        {
            // A missing required model is reported before any shortfall.
            var reason = section.MissingRequired.Count > 0
                ? "The site cannot work without " + string.Join(", ", section.MissingRequired) + "."
                : "The site " + section.Shortfall + ".";
            // The pattern matches when there is at least one need word. Those words are then named
            // in the advice.
            var tail = ModelFit.NeedsWords(spec) is [_, ..] needs
                ? " Add a model that fits (" + string.Join(" · ", needs) + "), or an OpenRouter key, and try again."
                : " Add a model, or an OpenRouter key, and try again.";
            var problem = Ui.Wrap(reason + tail, "muted");
            AutomationProperties.SetAutomationId(problem, pick.Id("ConsentModelsProblem"));
            panel.Children.Add(problem);
            panel.Children.Add(Ui.Link("Add a model or a key…", pick.Id("ConsentFix"), () => _openSettings("add-model")));
        }

        pick.Count.Classes.Add("muted");
        AutomationProperties.SetAutomationId(pick.Count, pick.Id("ConsentModelsCount"));
        var add = Ui.Button("Add models", "tint", pick.Id("ConsentModelsAdd"),
            () => AddModels(pick), "small");
        add.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(Ui.Columns("*,Auto", pick.Count, add));
        panel.Children.Add(pick.List);
        if (MissesBlock(section, pick) is { } misses) panel.Children.Add(misses);
        if (ExamplesBlock(section, pick) is { } examples) panel.Children.Add(examples);
        // The list is filled after it is placed. FillModels calls UpdateAllow, so Allow reflects
        // this section as soon as it exists.
        FillModels(pick);
        return Block(header, panel, row.Skill);
    }

    /// <summary>
    /// What the site wants in a model, named as capabilities, one
    /// chip each. Null when the site asks for nothing in particular.
    /// </summary>
    private static Control? NeedsChips(RequestedModels spec, string id)
    {
        var words = ModelFit.NeedsWords(spec);
        if (words.Count == 0) return null;
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        var label = Ui.Text("it wants", "muted", "small");
        label.Margin = new Thickness(0, 3, 6, 4);
        label.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(label);
        foreach (var word in words)
        {
            var chip = Ui.Chip(word, "outline");
            chip.Margin = new Thickness(0, 0, 4, 4);
            row.Children.Add(chip);
        }
        AutomationProperties.SetAutomationId(row, id);
        AutomationProperties.SetName(row, "The site wants models that: " + string.Join(", ", words));
        return row;
    }

    /// <summary>
    /// Your models that do not fit the site's request, with the
    /// reason under each, behind one quiet line.
    /// </summary>
    private static Control? MissesBlock(ModelSection section, ModelPick pick)
    {
        if (section.Misses.Count == 0) return null;
        var reasons = Ui.Column(3);
        reasons.Margin = new Thickness(18, 0, 0, 0);
        var count = section.Misses.Count;
        var title = Number(count) + (count == 1 ? " of your models does not fit"
            : " of your models do not fit");
        var toggle = Ui.Link(title, pick.Id("ConsentModelsMisses"), () => { });
        toggle.Click += (_, _) =>
        {
            // An empty list means closed. Each opening builds the lines anew, and each closing
            // clears them.
            var open = reasons.Children.Count == 0;
            reasons.Children.Clear();
            if (open)
            {
                for (var i = 0; i < count; i++)
                {
                    var line = Ui.Wrap(section.Misses[i].Name + ": " + section.Misses[i].Why, "muted", "small");
                    // Ids are numbered from 0, in the section's order.
                    AutomationProperties.SetAutomationId(line, pick.Id("ConsentModelsMiss") + "-" + i.ToString(CultureInfo.InvariantCulture));
                    reasons.Children.Add(line);
                }
            }
            ((TextBlock)toggle.Content!).Text = title + (open ? " (hide)" : "");
        };
        AutomationProperties.SetHelpText(toggle, "Opens the reason for each");
        return Ui.Column(4, toggle, reasons);
    }

    /// <summary>The site's own suggestions when none of your models is one of them, with a way to add one.</summary>
    private Control? ExamplesBlock(ModelSection section, ModelPick pick)
    {
        if (section.ExampleNames.Count == 0) return null;
        var line = Ui.Wrap("The site suggests " + string.Join(", ", section.ExampleNames)
            + ". None of your models is one of these.", "muted", "small");
        AutomationProperties.SetAutomationId(line, pick.Id("ConsentModelsExamples"));
        return Ui.Column(3, line,
            Ui.Link("Add a model…", pick.Id("ConsentModelsExampleAdd"), () => _openSettings("add-model")));
    }

    /// <summary>
    /// What your agent can do, and what the site wants that it may
    /// lack (the agent profile).
    /// </summary>
    private static string AgentAbilitiesLine(RequestedModels spec)
    {
        var line = "can: " + string.Join(", ", AgentProfile.Abilities.Select(AgentProfile.Words));
        if (AgentProfile.Lacks(spec.Abilities) is { Count: > 0 } lacks)
            line += " · may lack: " + string.Join(", ", lacks.Select(AgentProfile.Words));
        return line;
    }

    private void AddModels(ModelPick pick)
    {
        // Only one picker at a time: pressing again while one is open does nothing.
        if (_frame is null || _closeOverlay is not null) return;
        var card = new StackPanel { Spacing = 8 };
        card.Children.Add(Ui.Text("Add models", "h2"));
        var results = new StackPanel { Spacing = 8 };
        TextBox? query = null;
        // Without a search function, or when searching is not allowed, the picker only points to
        // My models.
        if (_search is null || !_canSearch)
        {
            card.Children.Add(Ui.Wrap("To pick from hundreds more models, add your OpenRouter key in My models. Models you already have are in the list.", "muted", "small"));
            card.Children.Add(Ui.Link("Open My models…", pick.Id("ConsentModelsSources"), () => _openSettings("sources")));
        }
        else
        {
            card.Children.Add(Ui.Wrap("Models behind your OpenRouter key. A model you add goes to the end of your list, not ticked: tick it there to give it to the site. It is paid from the key.", "muted", "small"));
            query = new TextBox { Watermark = "Search models (OpenRouter)" };
            AutomationProperties.SetAutomationId(query, pick.Id("ConsentModelsSearch"));
            AutomationProperties.SetName(query, "Search models");
            card.Children.Add(query);
            var search = _search;
            void SearchNow()
            {
                results.Children.Clear();
                // The search runs synchronously on the UI thread at every change of the text,
                // including the first, empty one. At most the first 20 results are shown.
                var found = search(query.Text ?? "", pick.Section.Spec, pick.Section.Skill);
                if (found.Count == 0)
                    results.Children.Add(Ui.Wrap("No model found. Try fewer words.", "muted", "small"));
                else foreach (var choice in found.Take(20))
                    {
                        // TryAdd keeps a model that is already known with its existing details.
                        // The line is built from Known, not from the search result.
                        pick.Known.TryAdd(choice.Key, choice);
                        results.Children.Add(ResultLine(pick, pick.Known[choice.Key]));
                    }
            }
            query.TextChanged += (_, _) => SearchNow();
            SearchNow();
        }
        var scroll = new ScrollViewer
        {
            Content = results, MaxHeight = 380,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        card.Children.Add(scroll);
        var done = Ui.Button("Done", "allow", pick.Id("ConsentModelsDone"), () => _closeOverlay?.Invoke(), "small");
        done.HorizontalAlignment = HorizontalAlignment.Right;
        card.Children.Add(done);
        // The picker floats over the window behind a dimmed curtain;
        // pressing the curtain closes it.
        var box = new Border
        {
            Child = card, Background = Brushes.White, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 14),
            Margin = new Thickness(40, 78, 40, 78), VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 12 32 -8 #8C13151B")
        };
        AutomationProperties.SetAutomationId(box, pick.Id("ConsentModelsAddWindow"));
        // The curtain uses the page's 18 margin, so the dimming lies over the card.
        var curtain = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(115, 19, 21, 27), 1),
            CornerRadius = new CornerRadius(12), Margin = new Thickness(18)
        };
        var overlay = new Grid();
        overlay.Children.Add(curtain);
        overlay.Children.Add(box);
        void Close()
        {
            _frame?.Children.Remove(overlay);
            // _closeOverlay is cleared, so Escape declines again and another picker can open.
            _closeOverlay = null;
            // Nothing was added, so the list stays as it is.
            if (pick.Arriving.Count == 0) return;
            // The models added here go onto the list: it is filled
            // again and the newest brought into view.
            FillModels(pick);
            var last = pick.List.Children.LastOrDefault(c => c is Border { Tag: "arriving" });
            if (last is not null)
            {
                // This is posted at Background priority, so it runs after the refilled list has
                // been laid out.
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => last.BringIntoView(), Avalonia.Threading.DispatcherPriority.Background);
            }
        }
        // The press is marked handled so it does not reach the window beneath the curtain.
        curtain.PointerPressed += (_, e) => { e.Handled = true; _closeOverlay?.Invoke(); };
        _frame.Children.Add(overlay);
        _closeOverlay = Close;
        // Focus is posted for the same reason: the search box can take it only once it is in the
        // visual tree.
        if (query is not null)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => query.Focus(), Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>One search result: the model's description and an Add button, disabled once it is on the list or when it is not ready.</summary>
    private Control ResultLine(ModelPick pick, ModelChoice choice)
    {
        var (text, chips) = Describe(pick, choice);
        // Presence is judged by Shelf, not Known, because Known also holds every search result
        // seen.
        var present = pick.Shelf.Contains(choice.Key);
        var button = Ui.Button(present ? "Added" : "Add", "tint",
            "ConsentModelAdd" + pick.Tag + "-" + choice.Key, () => { }, "small");
        button.IsEnabled = !present && choice.Ready;
        button.VerticalAlignment = VerticalAlignment.Top;
        var full = Ui.Columns("*,Auto,Auto", text, chips, button);
        chips.Margin = new Thickness(6, 0, 8, 0);
        button.Click += (_, _) =>
        {
            // Repeated clicks add nothing.
            if (pick.Shelf.Contains(choice.Key)) return;
            // An added model goes on the shelf and into Featured but not into Order. It arrives
            // unticked, as the picker's note says.
            pick.Shelf.Add(choice.Key);
            pick.Featured.Add(choice.Key);
            // Arriving makes the next fill play Arrive for it once.
            pick.Arriving.Add(choice.Key);
            button.IsEnabled = false;
            button.Content = "Added";
            FlyOff(text);
        };
        if (!choice.Ready) full.Opacity = 0.6;
        return full;
    }

    /// <summary>
    /// The name rises out of the result line and fades, as the model
    /// goes onto the list.
    /// </summary>
    private static void FlyOff(Control text)
    {
        var move = new Avalonia.Media.TranslateTransform
        {
            Transitions =
            [
                new DoubleTransition
                {
                    Property = Avalonia.Media.TranslateTransform.YProperty,
                    Duration = System.TimeSpan.FromMilliseconds(450),
                    Easing = new Avalonia.Animation.Easings.CubicEaseIn()
                }
            ]
        };
        text.RenderTransform = move;
        text.Transitions =
        [
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = System.TimeSpan.FromMilliseconds(450),
                Easing = new Avalonia.Animation.Easings.CubicEaseIn()
            }
        ];
        // This is posted so the transform and its transitions are in place before the values
        // change. Set at once, the change would skip the animation.
        Dispatcher.UIThread.Post(() =>
        {
            move.Y = -26;
            text.Opacity = 0.35;
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The arriving model comes down into its place on an amber
    /// ground, and the amber lets go after it has been seen.
    /// </summary>
    private static Control Arrive(Control line)
    {
        var lift = new Avalonia.Media.TranslateTransform(0, -30);
        lift.Transitions = [new DoubleTransition
        {
            Property = Avalonia.Media.TranslateTransform.YProperty,
            Duration = System.TimeSpan.FromMilliseconds(560),
            Easing = new Avalonia.Animation.Easings.CubicEaseOut()
        }];
        var glow = new Border { Child = line, Tag = "arriving", CornerRadius = new CornerRadius(6) };
        glow.Background = new SolidColorBrush(Color.Parse("#ffe7a3"), 1);
        glow.Opacity = 0;
        glow.RenderTransform = lift;
        glow.Transitions =
        [
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = System.TimeSpan.FromMilliseconds(460),
                Easing = new Avalonia.Animation.Easings.CubicEaseOut()
            },
            new BrushTransition
            {
                Property = Border.BackgroundProperty,
                Duration = System.TimeSpan.FromMilliseconds(2200),
                Easing = new Avalonia.Animation.Easings.SineEaseInOut()
            }
        ];
        // Only once the border is on screen, so the transitions run
        // from its starting values instead of being skipped.
        glow.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            glow.Opacity = 1;
            lift.Y = 0;
            glow.Background = new SolidColorBrush(Color.FromArgb(0, 0xff, 0xe7, 0xa3), 1);
        }, Avalonia.Threading.DispatcherPriority.Background);
        return glow;
    }

    /// <summary>
    /// The list is re-made each time, which is how showing more,
    /// bringing an added model in, and the ticks stay consistent.
    /// </summary>
    private void FillModels(ModelPick pick)
    {
        var spec = pick.Section.Spec;
        pick.List.Children.Clear();
        // Shelf keys without details in Known are skipped.
        var available = pick.Shelf.Where(pick.Known.ContainsKey).Select(k => pick.Known[k]).ToList();
        // What is shown: the featured models, or the whole shelf once
        // the list is expanded.
        var inView = pick.Expanded ? available : available.Where(c => pick.Featured.Contains(c.Key)).ToList();
        // The master tick is judged from what is shown, not from the whole shelf.
        if (MasterTick(pick, inView) is { } every) pick.List.Children.Add(every);
        foreach (var choice in inView)
        {
            var line = ModelLine(pick, choice);
            // Remove returns true only the first time, so the arrival plays once.
            pick.List.Children.Add(pick.Arriving.Remove(choice.Key) ? Arrive(line) : line);
        }
        if (inView.Count == 0)
            pick.List.Children.Add(Ui.Wrap("None of your models can answer this site yet.", "muted"));
        // The link appears whenever some models are not featured, both to expand the list and to
        // fold it again.
        var hidden = available.Count(c => !pick.Featured.Contains(c.Key));
        if (hidden > 0)
        {
            var more = Ui.Link(pick.Expanded ? "Show less ▴" : "Show more ▾ (" + Number(hidden) + ")",
                pick.Id("ConsentModelsMore"), () => { pick.Expanded = !pick.Expanded; FillModels(pick); });
            more.HorizontalAlignment = HorizontalAlignment.Left;
            pick.List.Children.Add(more);
        }
        // Example: Min 1 and Max 3 with two ticked reads "2 ticked · the site uses 1 to 3".
        var wanted = spec.Min == spec.Max ? "the site uses " + Number(spec.Max)
            : "the site uses " + Number(spec.Min) + " to " + Number(spec.Max);
        pick.Count.Text = Number(pick.Order.Count) + " ticked · " + wanted;
        // Every refill updates Allow, so each tick change reaches it.
        UpdateAllow();
    }

    /// <summary>
    /// True for a site that takes exactly one model: the list then
    /// offers radio buttons instead of tick boxes.
    /// </summary>
    private static bool IsChoiceOfOne(ModelPick pick)
    {
        var spec = pick.Section.Spec;
        // Only Max 1 with Min at least 1 gets radio buttons. A site with Min 0 and Max 1 gets tick
        // boxes.
        return spec is not null && spec.Max == 1 && spec.Min >= 1;
    }

    /// <summary>
    /// All of them, for a site that takes several: on when every
    /// ready model shown is ticked, mixed when only some are, off
    /// when none are. Pressing it unticks all, or, from none, ticks
    /// the first ready models up to what the site takes.
    /// </summary>
    private Control? MasterTick(ModelPick pick, List<ModelChoice> shown)
    {
        if (IsChoiceOfOne(pick)) return null;
        var ready = shown.Where(c => c.Ready).ToList();
        // With fewer than two ready models shown and fewer than two ticked, no "All" box is
        // offered.
        if (ready.Count < 2 && pick.Order.Count < 2) return null;
        // False with none ticked, true when every ready model shown is ticked, and otherwise null,
        // the mixed state.
        bool? all = pick.Order.Count == 0 ? false
            : ready.All(c => pick.Order.Contains(c.Key)) ? true : null;
        var hint = Ui.Text(pick.Order.Count > 0 ? "press to untick all" : "press to tick the first ones", "muted", "small");
        hint.Margin = new Thickness(8, 0, 0, 0);
        var box = new CheckBox
        {
            IsThreeState = true, IsChecked = all, MinWidth = 0, Padding = new Thickness(8, 0, 0, 0),
            Content = Ui.Columns("Auto,*", Ui.Text("All of them", "strong"), hint)
        };
        AutomationProperties.SetAutomationId(box, pick.Id("ConsentModelsAll"));
        AutomationProperties.SetName(box, "All models");
        ToolTip.SetTip(box, pick.Order.Count > 0 ? "Untick all the models" : "Tick the models the site takes first");
        box.IsCheckedChanged += (_, _) =>
        {
            // Whatever state the box moved to, the press unticks all
            // when some are ticked, and otherwise ticks the first
            // ready ones, up to what the site takes.
            if (pick.Order.Count > 0) pick.Order.Clear();
            else foreach (var c in ready.Take(pick.Section.Spec.Max)) { pick.Order.Add(c.Key); pick.Featured.Add(c.Key); }
            // Newly ticked models also join Featured, so they stay shown when the list is folded.
            // The refill then rebuilds this box with its new state.
            FillModels(pick);
        };
        return box;
    }

    /// <summary>
    /// One model in the list: its own tick (a radio button when the
    /// site takes one model), its name, where it runs, what it costs,
    /// and its role.
    /// </summary>
    private Control ModelLine(ModelPick pick, ModelChoice choice)
    {
        var ticked = pick.Order.Contains(choice.Key);
        var radio = IsChoiceOfOne(pick);
        // The group name carries this pick's hash code, so radio buttons of different sections in
        // one window do not share a group.
        Avalonia.Controls.Primitives.ToggleButton box = radio ? new RadioButton
        {
            GroupName = "ConsentModels-" + pick.GetHashCode(),
            IsChecked = ticked, IsEnabled = choice.Ready, MinWidth = 0, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top
        } : new CheckBox
        {
            IsChecked = ticked, IsEnabled = choice.Ready, MinWidth = 0, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetAutomationId(box, "ConsentModel" + pick.Tag + "-" + choice.Key);
        // The accessible name holds the name, place and cost, so a screen reader can tell models
        // apart.
        AutomationProperties.SetName(box, choice.Name + ", " + choice.Where + ", " + choice.Cost);
        box.IsCheckedChanged += (_, _) =>
        {
            if (box.IsChecked == true)
            {
                if (!pick.Order.Contains(choice.Key))
                {
                    pick.Order.Add(choice.Key);
                    // Past what the site takes, an earlier tick is
                    // let go.
                    LetGo(pick, choice.Key);
                }
                // Ticked models join Featured, so folding the list never hides them.
                pick.Featured.Add(choice.Key);
            }
            // A radio button is unticked only by ticking another one,
            // which has already taken its place.
            else if (!radio) pick.Order.Remove(choice.Key);
            FillModels(pick);
        };
        var (text, chips) = Describe(pick, choice);
        var line = Ui.Columns("Auto,*,Auto", box, text, chips);
        text.Margin = new Thickness(8, 0, 6, 0);
        if (!choice.Ready) line.Opacity = 0.6;
        return line;
    }

    /// <summary>A choice's two pieces: its text (name, where it runs and what it costs, then notes and marks) and its role chips.</summary>
    private (StackPanel Text, StackPanel Chips) Describe(ModelPick pick, ModelChoice choice)
    {
        var worded = Ui.Wrap(choice.Name, "strong");
        worded.FontSize = 14;
        var category = choice.Where + " · " + choice.Cost
            + (choice.Note is { Length: > 0 } n ? " · " + n : "");
        // A model run by "your agent" gets the web and guard note, an "agent" chip and the
        // abilities line.
        if (choice.Where == "your agent")
            category += " · it searches the web for this site; the guard looks at every request";
        var text = Ui.Column(1, worded, Ui.Wrap(category, "muted", "small"));
        var isAgent = choice.Where == "your agent";
        // What the agent can do, and what the site wants that it may
        // lack.
        if (isAgent)
        {
            var abilities = Ui.Wrap(AgentAbilitiesLine(pick.Section.Spec), "muted", "small");
            AutomationProperties.SetAutomationId(abilities, pick.Id("ConsentAgentAbilities") + "-" + choice.Key);
            text.Children.Add(abilities);
        }
        if (choice.Marks is { Count: > 0 } marks)
        {
            var note = Ui.Wrap(string.Join("; ", marks), "small");
            // The marks of a perfect fit are shown in the darker signal colour; others are muted.
            note.Foreground = choice.Fit == Engine.FitState.Perfect ? Ui.Brush("SignalDark") : Ui.Brush("Muted");
            AutomationProperties.SetAutomationId(note, "ConsentModelMark" + pick.Tag + "-" + choice.Key);
            text.Children.Add(note);
        }
        var marksRow = Ui.Row(4);
        if (isAgent) marksRow.Children.Add(Ui.Chip("agent", "outline"));
        marksRow.Children.Add(choice.Role switch
        {
            ModelRole.Recommended => Ui.Chip("recommended", "outline"),
            ModelRole.Required => Ui.Chip("required", "ink"),
            _ => new Panel()
        });
        return (text, marksRow);
    }

    /// <summary>
    /// Keeps the ticks within what the site takes: the earliest
    /// ticked model other than the new one goes first, required ones
    /// never. When only those are left, the new tick is undone.
    /// </summary>
    private static void LetGo(ModelPick pick, string keep)
    {
        var max = pick.Section.Spec.Max;
        // Example: with Max 2 and ticks [a, b], ticking c gives [a, b, c]. Then a goes and [b, c]
        // remains. If a and b are both required, c is removed again instead.
        while (pick.Order.Count > max)
        {
            if (pick.Order.FirstOrDefault(k => k != keep && pick.Known[k].Role != ModelRole.Required) is not { } drop)
            {
                pick.Order.Remove(keep);
                return;
            }
            pick.Order.Remove(drop);
        }
    }

    /// <summary>
    /// Whether the ticked models would satisfy the section: every model
    /// the site requires is met by a ticked one, matched by name the way
    /// the engine finds a required model missing.
    /// </summary>
    private static bool Satisfied(ModelPick pick)
    {
        // Every key in Order has an entry in Known, because ticks are only made on choices shown
        // from Known.
        var ids = pick.Order.Select(k => pick.Known[k].ModelId).ToList();
        // At least Min models must be ticked before the planner's rule is asked at all.
        return pick.Order.Count >= pick.Section.Spec.Min
            && pick.Section.Spec.Require.All(w => w.AnyOf.Any(name => ids.Any(id => ModelNames.Matches(name, id))));
    }

    /// <summary>
    /// Allow works only when every required skill is kept and can be
    /// served, its ticked models satisfy the site, and the check code
    /// has been confirmed; the tip says what is still missing.
    /// </summary>
    private void UpdateAllow()
    {
        // A required model section that is left off is not counted here. It is caught by skipped
        // below, which also names it in the tip.
        var blocked = _model.Rows.Any(r => r.Required && r.Models is null && !r.CanServe)
            || _picks.Any(p => p.Value.Required && !_leftOff.Contains(p.Key) && !Satisfied(p.Value));
        var skipped = _model.Rows.Where(r => r.Required && _leftOff.Contains(r.Skill)).Select(r => r.SkillName).ToList();
        // Allow needs all three: nothing blocked, no required skill left off, and the code ticked
        // when there is a code box.
        _allow.IsEnabled = !blocked && skipped.Count == 0 && (_checkSame is null || _checkSame.IsChecked == true);
        // The tip names the unconfirmed code first, then required skills left off. In other cases
        // it is null and the help text is empty.
        var reason = _checkSame is not null && _checkSame.IsChecked != true
            ? "First confirm the code: tick “The code is the same on the site's page”. Allow works after that."
            : skipped.Count > 0
            ? "The site cannot work without " + string.Join(" and ", skipped) + ". Tick Allow on it to let the wallet serve this site, or Decline."
            : null;
        // This lets the tip show on the disabled button, which is when it has something to say.
        ToolTip.SetShowOnDisabled(_allow, true);
        ToolTip.SetTip(_allow, reason);
        AutomationProperties.SetHelpText(_allow, reason ?? "");
    }

    /// <summary>
    /// What the site asks beyond your limits, one line per limit,
    /// and one box to allow it for this site.
    /// </summary>
    private Control LimitsBlock(LimitsAsk ask)
    {
        var asked = ask.Wanted;
        var current = ask.Current;
        var differences = new List<string>();
        // Only the limits the site set are listed, each beside the user's current value.
        if (asked.InputChars is { } input) differences.Add("a text of up to " + Number(input) + " characters at once (yours: " + Number(current.InputChars) + ")");
        if (asked.AnswerTokens is { } answer) differences.Add("answers of up to " + Number(answer) + " tokens (yours: " + Number(current.AnswerTokens) + ")");
        if (asked.CallSeconds is { } wait) differences.Add("waiting up to " + Number(wait) + " seconds for an answer (yours: " + Number(current.CallSeconds) + ")");
        if (asked.ParallelCalls is { } parallel) differences.Add(Number(parallel) + " questions at once (yours: " + Number(current.ParallelCalls) + ")");
        if (asked.CallsPerMinute is { } rate) differences.Add(Number(rate) + " questions a minute (yours: " + Number(current.CallsPerMinute) + ")");
        // The box starts ticked, and Answer reads it as UseSiteLimits.
        _siteLimits = new CheckBox
        {
            IsChecked = true,
            Content = Ui.Wrap("Allow this for the site. You can change it in Limits.", "small"),
            FontSize = 13
        };
        AutomationProperties.SetAutomationId(_siteLimits, "ConsentSiteLimits");
        AutomationProperties.SetName(_siteLimits, "Allow the limits the site asks for");

        var note = Ui.Wrap("The site asks for more room than your limits give it:\n• "
            + string.Join("\n• ", differences),
            "muted");
        AutomationProperties.SetAutomationId(note, "ConsentLimitsAsk");
        return Ui.Box("row", Ui.Column(6, note, _siteLimits));
    }

    /// <summary>One model section's state: its choices, the ticks in order, and the controls that show them.</summary>
    private sealed class ModelPick(ModelSection section)
    {
        public ModelSection Section { get; } = section;
        /// <summary>
        /// The keys in tick order. Answer sends this order as the section's model list.
        /// </summary>
        public List<string> Order { get; } = [];
        public Dictionary<string, ModelChoice> Known { get; } = new(System.StringComparer.Ordinal);
        public StackPanel List { get; } = new() { Spacing = 6 };
        public TextBlock Count { get; } = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        /// <summary>Which choices the list holds, in order: the section's own and what is added in this window; Known holds their details.</summary>
        public List<string> Shelf { get; } = [];
        public bool Expanded { get; set; }
        public bool Required { get; set; }
        /// <summary>The models shown while the list is not expanded.</summary>
        public HashSet<string> Featured { get; } = new(System.StringComparer.Ordinal);
        /// <summary>The models added in this window, shown once with the arriving animation.</summary>
        public HashSet<string> Arriving { get; } = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Only the image section has a suffix. For any other section, Id returns the id unchanged.
        /// </summary>
        public string Tag { get; } = section.Skill == "image.generate" ? "Pictures" : "";
        /// <summary>An automation id made distinct per section.</summary>
        public string Id(string id) => id + Tag;
    }
}
