/*
 * Shows a consent dialog and reports the user's choice through a single task-backed result. Allow,
 * Decline, Escape, the title-bar close button, closing the window and a cancelled token all call
 * TrySetResult on the same source, so whichever comes first wins and the rest are ignored. Each
 * skill row either lists the routes that would serve it or, when it carries a model section,
 * becomes a ModelPick kept in _picks whose ticks rebuild the list through FillModels. FillModels
 * calls UpdateAllow, which enables Allow only while every required row is served and every
 * required model set is satisfied. Answer then gathers the budget, the left-off skills, the ticked
 * models and the name and limit checkboxes into one ConsentAnswer.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Sources;
using static Calrizo.Wallet.Desktop.Ui;

namespace Calrizo.Wallet.Desktop;

/// <summary>The consent dialog: who is asking, the site's own words, the skills
/// and the sources that would run them, and what the site may spend per session.
/// Closing it any way but Allow declines.</summary>
internal sealed class ConsentWindow : CornerWindow
{
    private readonly ConsentModel _model;
    private readonly Action<string> _openSettings;
    /// <summary>
    /// Searching is offered only when this delegate is non-null and _canSearch is true; otherwise
    /// ExtraModels shows a pointer to Sources instead.
    /// </summary>
    private readonly Func<string, IReadOnlyList<ModelChoice>>? _search;
    private readonly bool _canSearch;
    /// <summary>
    /// Holds only the most recent names checkbox; Answer reads every one of them through
    /// _nameBoxes, so with no model rows the empty list counts as names shared.
    /// </summary>
    private CheckBox? _names;
    private readonly List<CheckBox> _nameBoxes = new();
    /// <summary>
    /// Stays null when the site asks for no extra limits, and Answer then reports the limits as
    /// accepted because null != false holds.
    /// </summary>
    private CheckBox? _siteLimits;
    private readonly CheckBox _auto;
    private readonly Button _allow;
    /// <summary>
    /// Starts at the model's budget and moves only through Step; Answer sends whatever value it
    /// holds at that moment.
    /// </summary>
    private decimal _budget;
    /// <summary>
    /// Left as the default registration unless CloseOn is called; disposing a default registration
    /// in the Closed handler does nothing.
    /// </summary>
    private CancellationTokenRegistration _timeout;
    /// <summary>
    /// Set by the Closed handler so Answer and the timeout callback do not call Close on a window
    /// that is already closed.
    /// </summary>
    private bool _closed;
    private TextBlock? _budgetText;
    private Control? _stepper;
    private const int CollapsedRows = 6;
    /// <summary>
    /// Keyed by skill with ordinal comparison, one entry per row that carries a model section;
    /// UpdateAllow and Answer both iterate it.
    /// </summary>
    private readonly Dictionary<string, ModelPick> _picks = new(StringComparer.Ordinal);
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result does not run inline inside a click
    /// or Closed handler that sets the result.
    /// </summary>
    private readonly TaskCompletionSource<ConsentAnswer> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Skill keys of optional rows the user unticked; it is sent with the answer and exempts those
    /// skills in UpdateAllow.
    /// </summary>
    private readonly HashSet<string> _leftOff = new();

    public ConsentWindow(ConsentModel model, Action<string> openSettings,
        Func<string, IReadOnlyList<ModelChoice>>? searchModels = null, bool canSearch = false) : base(400)
    {
        _model = model;
        _openSettings = openSettings;
        _search = searchModels;
        _canSearch = canSearch;
        // A working copy: the stepper changes this field and leaves the model's budget untouched.
        _budget = model.Budget;
        Title = "Agent wallet consent";
        ShowActivated = true;

        _auto = new CheckBox
        {
            Content = Wrap("Next time, decide on my own within these limits"),
            IsChecked = model.AutoDecide,
            FontSize = 14,
        };
        AutomationProperties.SetAutomationId(_auto, "ConsentAuto");
        AutomationProperties.SetName(_auto, "Next time, decide on my own within these limits");
        // The button must exist before Body runs, because ModelRow calls FillModels, which calls
        // UpdateAllow and sets _allow.IsEnabled.
        _allow = Ui.Button(model.PausedNote == null ? "Allow" : "Resume", "allow", "ConsentAllow", () => Answer(true));
        var decline = Ui.Button("Decline", "deny", "ConsentDecline", () => Answer(false));

        var frame = new Border { Margin = new Thickness(18), ClipToBounds = true };
        frame.Classes.Add("popup");
        var panel = new DockPanel();
        var bar = TitleBar();
        // The bar and the footer are docked before the scroll viewer is added, so the scroll
        // viewer, as the last child, fills what is left between them.
        DockPanel.SetDock(bar, Dock.Top);
        panel.Children.Add(bar);
        var foot = Footer(decline);
        DockPanel.SetDock(foot, Dock.Bottom);
        panel.Children.Add(foot);
        // The list can outgrow the screen; the question and the buttons stay.
        var scroll = new ScrollViewer
        {
            Content = Body(),
            MaxHeight = Math.Max(240, WorkingHeight - 170),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        // Its MaxHeight keeps the body within the screen: a working height of 900 gives 730, while
        // a height of 350 would give 180 and is raised to the 240 floor.
        panel.Children.Add(scroll);
        frame.Child = panel;
        Content = frame;

        // Run again after the body exists so rows without model sections, such as a required skill
        // no source can serve, also set the button's state.
        UpdateAllow();
        KeyDown += (_, e) =>
        {
            // Escape declines, just like the Decline button.
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                e.Handled = true;
                Answer(false);
            }
            else if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Space)
            {
                // Enter and Space go no further than the window.
                e.Handled = true;
            }
        };
        // Activation and focus on open let the key handler above receive Escape without a click
        // first.
        Opened += (_, _) => { Activate(); Focus(); };
        // Closing the window by any means is a decline.
        Closed += (_, _) =>
        {
            // Set before the result so that later calls see the window as closed and skip Close.
            _closed = true;
            _timeout.Dispose();
            // If the user already answered, this call does nothing, so a completed Allow is not
            // turned into a decline.
            _answer.TrySetResult(ConsentAnswer.Declined);
        };
    }

    /// <summary>What the user chose, once the window closes.</summary>
    public Task<ConsentAnswer> Result => _answer.Task;

    /// <summary>Declines and closes the window when the token is cancelled.</summary>
    public void CloseOn(CancellationToken ct) => _timeout = ct.Register(() =>
        DesktopUi.PostSafe(() =>
        {
            // The result is set before closing so the decline holds even when the window had
            // already closed; the Closed handler's own attempt then has no effect.
            _answer.TrySetResult(ConsentAnswer.Declined);
            if (!_closed) Close();
        }));

    private void Answer(bool allow)
    {
        // A decline sends the shared Declined value. An allow copies each pick's tick order into a
        // new list so later ticks cannot change it, and sends null when no row had models. Names
        // count as shared unless some names box is explicitly unticked.
        _answer.TrySetResult(!allow ? ConsentAnswer.Declined
            : new ConsentAnswer(true, _budget, _auto.IsChecked ?? false, _leftOff.ToList(),
                _picks.Count == 0 ? null : _picks.ToDictionary(p => p.Key,
                    p => (IReadOnlyList<string>)p.Value.Order.ToList(), StringComparer.Ordinal),
                _nameBoxes.All(b => b.IsChecked != false), _siteLimits?.IsChecked != false));
        // Closing raises Closed, whose TrySetResult(Declined) is ignored because the answer is
        // already set here.
        if (!_closed) Close();
    }

    /// <summary>The title bar: the icon, the name, and a close button that
    /// declines.</summary>
    private Control TitleBar()
    {
        // The icon is loaded from the app's embedded assets each time the bar is built.
        var icon = new Image
        {
            Source = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://Calrizo.Wallet/Assets/icon-192.png"))),
            Width = 18, Height = 18,
            Margin = new Thickness(0, 0, 8, 0),
        };
        var close = new Button { Content = Glyph("M6,6 L18,18 M18,6 L6,18", Ui.Brush("Ink2"), 12, 2.4) };
        close.Classes.Add("close");
        AutomationProperties.SetAutomationId(close, "ConsentClose");
        AutomationProperties.SetName(close, "Close and decline");
        // The close button declines rather than just hiding the window.
        close.Click += (_, _) => Answer(false);
        // Kept out of the tab order so keyboard focus moves between the real choices.
        close.IsTabStop = false;
        var bar = new Border
        {
            Padding = new Thickness(14, 8, 8, 8),
            BorderBrush = Ui.Brush("WinRule"), BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Avalonia.Media.Brushes.White,
            Cursor = DragCursor,
            Child = Columns("Auto,*,Auto", icon, Text("Agent wallet", "label"), close),
        };
        return bar;
    }

    private Control Body()
    {
        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(16, 14), Width = 368 };

        // Given a width of 220 here, then clamped to the host column's width once the chips are
        // counted.
        var link = Wrap("came by a link:\nconfirmed after you allow", "muted", "small");
        link.Width = 220;
        link.TextTrimming = TextTrimming.CharacterEllipsis;
        // A link arrival takes precedence over the secure check, so a secure site reached by link
        // still shows the link note.
        var note = _model.FromLink
            ? Row(4, link)
            : _model.Secure ? Row(4, InkCheck(14), Text("verified", "small", "strong"))
            : Row(4, Text("local test page (http)", "muted", "small"));
        // Index 1 is the "verified" text beside the check mark, and that pair exists only in the
        // secure, non-link branch that this condition picks out.
        if (_model.Secure && !_model.FromLink)
            ((TextBlock)note.Children[1]).Foreground = Ui.Brush("Sign");
        // The host narrows as chips are added beside it.
        var who = Column(3, Text(_model.Host, "hostmono"), note);
        // Counts the chips that will sit beside the host, so the host column can shrink to leave
        // them room.
        var namedBy = (_model.IsDifference ? 1 : 0) + (_model.PausedNote == null ? 0 : 1);
        // For example, an updated and paused site has two chips, which gives a host width of 170.
        who.Width = namedBy switch { 0 => 290, 1 => 240, _ => 170 };
        // With two chips the link note shrinks from 220 to 170 so it stays inside its column.
        link.Width = Math.Min(220, who.Width);
        var asker = Row(9,
            Tile("M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M2,12 L22,12 M12,2 C16,6 16,18 12,22 M12,2 C8,6 8,18 12,22",
                28, "Sign"),
            who);
        if (_model.IsDifference) asker.Children.Add(Chip("updated", "outline"));
        if (_model.PausedNote != null) asker.Children.Add(Chip("paused", "outline"));
        // Screen readers announce the host for the whole row, not the icon.
        AutomationProperties.SetName(asker, _model.Host);
        stack.Children.Add(asker);

        var said = Runs(("“" + _model.Summary + "”", false));
        said.Width = 300;
        said.TextTrimming = TextTrimming.CharacterEllipsis;
        // Two lines with an ellipsis keep a long summary from pushing the skills down.
        said.MaxLines = 2;
        said.Inlines.Clear();
        said.Text = "\"" + _model.Summary + "\"  from the site";
        said.FontWeight = FontWeight.Medium;
        stack.Children.Add(Box("field", said));
        if (_model.PausedNote != null)
        {
            var resume = Wrap("You allowed this site before. " + _model.PausedNote + ". Resume it?", "strong");
            AutomationProperties.SetAutomationId(resume, "ConsentPaused");
            stack.Children.Add(resume);
        }
        if (_model.IsDifference)
            stack.Children.Add(Wrap("The site was updated and asks for more than you allowed. Only the difference is shown.", "muted"));

        stack.Children.Add(Text(_model.IsDifference ? "Only what is new" : "Asks for", "label"));
        foreach (var row in _model.Rows) stack.Children.Add(SkillRow(row));
        // This note appears only for an update that adds no skills and no limits, that is, one
        // where only the spending asked for changed.
        if (_model.IsDifference && _model.Rows.Count == 0 && _model.Limits == null)
            stack.Children.Add(Wrap("No new skill. The site now expects to spend more per session:", "muted"));

        if (_model.Limits is { } ask) stack.Children.Add(LimitsBlock(ask));

        stack.Children.Add(BudgetLine());
        stack.Children.Add(_auto);
        return stack;
    }

    private Control SkillRow(ConsentRow row)
    {
        var panel = new StackPanel { Spacing = 4 };
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        // An optional skill that the sources can serve may be left off.
        if (!row.Required && row.CanServe)
        {
            // Starts ticked, so an optional skill is included unless the user unticks it.
            var include = new CheckBox { IsChecked = true, MinWidth = 0, Padding = new Thickness(0) };
            AutomationProperties.SetName(include, "Include " + row.SkillName);
            include.IsCheckedChanged += (_, _) =>
            {
                // Keeps _leftOff in step with the box; the row is dimmed but stays visible so it
                // can be ticked again.
                if (include.IsChecked == true) _leftOff.Remove(row.Skill);
                else _leftOff.Add(row.Skill);
                panel.Opacity = include.IsChecked == true ? 1 : 0.6;
                UpdateAllow();
            };
            title.Children.Add(include);
        }
        if (row.IsNew) title.Children.Add(Text("New:", "strong"));
        title.Children.Add(Text(row.SkillName, "strong"));
        if (!row.Required) title.Children.Add(Chip("Optional", ""));
        // A row with a model section is built by ModelRow, which receives this title with any
        // include checkbox already in it.
        if (row.Models != null) return ModelRow(row, panel, title);
        // Its click handler is attached further down, after the details panel it toggles has been
        // built.
        var why = Link("why?", "ConsentWhy-" + row.Skill, () => { });
        why.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(Columns("*,Auto", title, why));
        if (!row.CanServe)
        {
            // A reason of the source's own, if it gave one; otherwise a plain one.
            var reason = row.Why.StartsWith("No ", StringComparison.Ordinal) ? row.Why
                : row.Required ? "None of your sources can do this, and the site needs it."
                : "None of your sources can do this. It is optional: it will be left off.";
            panel.Children.Add(Wrap(reason, "muted"));
            panel.Children.Add(Link("Add a model or a key…", "ConsentFix", () => _openSettings("add-model")));
        }
        else foreach (var route in RouteGroup.Of(row.Routes))
        {
            var pick = route.Route;
            var arrow = Glyph("M2,12 L20,12 M14,6 L20,12 L14,18", Ui.Brush("Muted"), 14, 2);
            // The key icon is drawn only when Where is exactly "API key"; every other route gets
            // the device icon.
            var source = Glyph(pick.Where == "API key"
                ? "M8,9 A4,4 0 1 0 8,17 A4,4 0 1 0 8,9 Z M12,13 L21,13 M18,13 L18,16 M21,13 L21,16"
                : "M3,4 L21,4 L21,16 L3,16 Z M8,20 L16,20 M12,16 L12,20", Ui.Brush("Ink2"), 14, 2);
            var name = Wrap(pick.SourceName, "strong");
            name.FontSize = 14;
            arrow.Margin = source.Margin = new Thickness(0, 0, 6, 0);
            // An empty panel takes the place of the check mark so the columns line up whether the
            // route fits or not.
            var mark = pick.Fits ? (Control)InkCheck(15) : new Panel();
            mark.Margin = new Thickness(6, 0, 0, 0);
            var line = Columns("Auto,Auto,*,Auto", arrow, source, name, mark);
            // Languages are added only when the routes form more than one group, so a single group
            // shows only where it runs and whether it is paid.
            var detail = Wrap(pick.Where + " · " + (pick.Paid ? "paid" : "free")
                + (RouteGroup.Of(row.Routes).Count > 1 && route.Languages.Count > 0
                    ? " · " + string.Join(", ", route.Languages.Select(Vocabulary.LanguageName)) : ""), "muted", "small");
            var text = Column(2, line, detail);
            if (pick.Detail is { Length: > 0 } license)
                text.Children.Add(Wrap(license, "muted", "small"));
            // Every line under the first is indented by 20 so it lines up under the source name,
            // past the arrow.
            foreach (var under in text.Children.Skip(1))
                under.Margin = new Thickness(20, 0, 0, 0);
            panel.Children.Add(text);
        }
        // Hidden until "why?" is clicked.
        var details = new StackPanel { IsVisible = false, Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        details.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(330, 0),
            Stroke = Ui.Brush("Rule"), StrokeThickness = 1,
            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 3 },
        });
        var fields = new WrapPanel { Orientation = Orientation.Horizontal };
        fields.Children.Add(TagBox("skill", row.Skill));
        if (row.Languages.Count > 0) fields.Children.Add(TagBox("languages", string.Join(", ", row.Languages)));
        // Duplicate routes collapse to one tag, so routes by key, device and key show "api-key,
        // this-device".
        fields.Children.Add(TagBox("runs", string.Join(", ", row.Routes.Select(r => r.Where == "API key" ? "api-key" : "this-device").Distinct())));
        details.Children.Add(fields);
        details.Children.Add(Wrap(row.Why, "muted"));
        panel.Children.Add(details);
        why.Click += (_, _) =>
        {
            // The link's own text switches between "why?" and "hide" to match.
            details.IsVisible = !details.IsVisible;
            ((TextBlock)why.Content!).Text = details.IsVisible ? "hide" : "why?";
        };
        var box = Box("row", panel);
        // A skill nothing here can serve is marked.
        if (!row.CanServe) box.BorderBrush = Ui.Brush("Signal");
        return box;
    }

    private static Control TagBox(string key, string value)
    {
        // The key is set in the app's Mono font and the value in the normal font, as two runs in
        // one text block.
        var line = new TextBlock();
        line.Inlines.Add(new Avalonia.Controls.Documents.Run($"{key} ")
        {
            FontFamily = (FontFamily)Application.Current!.FindResource("Mono")!,
            Foreground = Ui.Brush("Sign"), FontSize = 11.5,
        });
        line.Inlines.Add(new Avalonia.Controls.Documents.Run(value)
        {
            FontSize = 12, Foreground = Ui.Brush("Ink2"),
        });
        var box = Box("tag", line);
        box.Margin = new Thickness(0, 0, 5, 4);
        return box;
    }

    /// <summary>The budget per session, with a stepper to change it.</summary>
    private Control BudgetLine()
    {
        // Assigned before UpdateBudget, which returns early while this field is still null.
        _budgetText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        UpdateBudget();
        var change = Link("change", "ConsentBudgetChange", () =>
        {
            // "change" only shows or hides the stepper; the budget moves only through its two
            // buttons.
            if (_stepper != null) _stepper.IsVisible = !_stepper.IsVisible;
        });
        var down = Ui.Button("", "deny", "ConsentBudgetDown", () => Step(-1), "square");
        down.Content = Glyph("M6,12 L18,12", Ui.Brush("Ink"), 14, 2.2);
        AutomationProperties.SetName(down, "Lower the budget");
        var up = Ui.Button("", "deny", "ConsentBudgetUp", () => Step(1), "square");
        up.Content = Glyph("M6,12 L18,12 M12,6 L12,18", Ui.Brush("Ink"), 14, 2.2);
        AutomationProperties.SetName(up, "Raise the budget");
        // Hidden until "change" is clicked.
        _stepper = Row(8, down, up);
        _stepper.IsVisible = false;
        return Column(6, Row(6, _budgetText, Text("·", "muted"), change), _stepper);
    }

    private void Step(int direction)
    {
        // Money decides the size of each step, so the budget moves through its steps rather than
        // by a fixed amount.
        _budget = direction > 0 ? Money.StepUp(_budget) : Money.StepDown(_budget);
        UpdateBudget();
    }

    private void UpdateBudget()
    {
        if (_budgetText == null) return;
        _budgetText.Inlines.Clear();
        // When the site had a different budget before, the line reads as a change, such as "Budget
        // 1 → 2 per session"; otherwise it reads "Up to 2 per session".
        if (_model.BudgetBefore is { } before && before != _budget)
            _budgetText.Inlines.Add(new Avalonia.Controls.Documents.Run($"Budget {Money.Show(before)} → "));
        else _budgetText.Inlines.Add(new Avalonia.Controls.Documents.Run("Up to "));
        _budgetText.Inlines.Add(new Avalonia.Controls.Documents.Run(Money.Show(_budget))
        {
            FontFamily = SignFace, FontWeight = FontWeight.Bold, FontSize = 17,
        });
        _budgetText.Inlines.Add(new Avalonia.Controls.Documents.Run(" per session"));
        // The automation name always uses the "Up to" wording, even when the visible text shows a
        // change.
        AutomationProperties.SetName(_budgetText, "Up to " + Money.Show(_budget) + " per session");
    }

    private Control Footer(Button decline)
    {
        // Opens the sites page of settings; the dialog stays open and keeps its state.
        var more = Link("Detailed settings…", "ConsentDetails", () => _openSettings("sites"), true);
        var buttons = Row(8, decline, _allow);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        var footer = new Border
        {
            Background = Ui.Brush("WinBar"), BorderBrush = Ui.Brush("WinRule"),
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(14, 10),
            Child = Columns("Auto,*", more, buttons),
        };
        return footer;
    }

    /// <summary>
    /// Invariant grouping, so 12000 shows as "12,000" whatever the user's culture.
    /// </summary>
    private static string Number(int value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    private Control ModelRow(ConsentRow row, StackPanel panel, Control title)
    {
        // SkillRow sends only rows whose Models is set to this method.
        var section = row.Models!;
        var spec = section.Spec;
        var pick = new ModelPick(section) { Required = row.Required };
        // Every offered choice becomes known, and the ones already checked start the tick order in
        // the section's own order.
        foreach (var choice in section.Choices)
        {
            pick.Known[choice.Key] = choice;
            if (choice.Checked) pick.Order.Add(choice.Key);
        }
        // Registered before FillModels so that UpdateAllow already sees this pick; a second row
        // with the same skill would replace it.
        _picks[row.Skill] = pick;

        panel.Children.Add(title);
        // Min and Max of 1 give "one model", 3 and 3 give "3 different models", and 2 and 5 give
        // "2 to 5 different models".
        var number = spec.Min == spec.Max ? spec.Min == 1 ? "one model" : Number(spec.Min) + " different models"
            : Number(spec.Min) + " to " + Number(spec.Max) + " different models";
        var why = Wrap(spec.Why ?? "The site uses " + number + ".", "muted");
        AutomationProperties.SetAutomationId(why, "ConsentModelsWhy");
        var more = Link("More", "ConsentModelsMore", () => { });
        more.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(Columns("*,Auto", why, more));
        var longer = new StackPanel { IsVisible = false, Spacing = 5, Margin = new Thickness(0, 2, 0, 2) };
        longer.Children.Add(Wrap(spec.WhyLong ?? "The site did not say more. It asks for "
            + number + (spec.ByVendor ? ", from different companies where possible" : "") + ".", "wrap"));
        // Each required group is joined with "or" and the groups with commas, so [[a, b], [c]]
        // reads "a or b, c". Recommendations stop at six names, and nine of them read as six names
        // "and 3 more".
        longer.Children.Add(Wrap("It uses "
            + number + (spec.ByVendor ? ", from different companies where possible" : "") + "."
            + (spec.Require.Count > 0
                ? " It cannot work without " + string.Join(", ", spec.Require.Select(w => string.Join(" or ", w.AnyOf))) + "." : "")
            + (spec.Recommend.Count > 0
                ? " It recommends " + string.Join(", ", spec.Recommend.Take(6))
                  + (spec.Recommend.Count > 6 ? " and " + Number(spec.Recommend.Count - 6) + " more" : "") + "." : "")
            + " You choose which of your models it gets; it never sees the others.", "muted", "small"));
        panel.Children.Add(longer);
        more.Click += (_, _) =>
        {
            longer.IsVisible = !longer.IsVisible;
            ((TextBlock)more.Content!).Text = longer.IsVisible ? "Less" : "More";
        };

        // Missing required models take precedence; the shortfall text shows only when nothing
        // required is missing.
        if (section.MissingRequired.Count > 0 || section.Shortfall != null)
        {
            var what = section.MissingRequired.Count > 0
                ? "The site cannot work without " + string.Join(", ", section.MissingRequired) + "."
                : "The site " + section.Shortfall + ".";
            panel.Children.Add(Wrap(what + " Add a model, or an OpenRouter key, and try again.", "muted"));
            panel.Children.Add(Link("Add a model or a key…", "ConsentFix", () => _openSettings("add-model")));
        }

        pick.Count.Classes.Add("muted");
        AutomationProperties.SetAutomationId(pick.Count, "ConsentModelsCount");
        var change = Link("Change models…", "ConsentModelsChange", () => { });
        change.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(Columns("*,Auto", pick.Count, change));
        panel.Children.Add(pick.List);
        panel.Children.Add(ExtraModels(pick));
        // Expanding shows the search part and refills the list without the collapsed cap.
        change.Click += (_, _) =>
        {
            pick.Expanded = !pick.Expanded;
            pick.Extra.IsVisible = pick.Expanded;
            ((TextBlock)change.Content!).Text = pick.Expanded ? "Fewer models" : "Change models…";
            FillModels(pick);
        };

        // The site sees the names of your models only while this stays ticked.
        if (spec.Names)
        {
            // Each model row that asks for names gets its own box; this field then points to the
            // last one created.
            _names = new CheckBox
            {
                IsChecked = true,
                Content = Wrap("The site sees the names of these models", "small"),
                FontSize = 13,
            };
            AutomationProperties.SetAutomationId(_names, "ConsentModelNames");
            AutomationProperties.SetName(_names, "The site sees the names of these models");
            panel.Children.Add(_names);
            _nameBoxes.Add(_names);
        }
        // The first fill also sets the count text and updates the Allow button.
        FillModels(pick);
        return Box("row", panel);
    }

    /// <summary>The extra part under "Change models…": a search for more models,
    /// or, without one, a pointer to where a key can be added.</summary>
    private Control ExtraModels(ModelPick pick)
    {
        pick.Extra.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(330, 0),
            Stroke = Ui.Brush("Rule"), StrokeThickness = 1,
            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 3 },
        });
        // Without both a search delegate and permission to search, the extra part is only a note
        // and a link to Sources.
        if (_search == null || !_canSearch)
        {
            pick.Extra.Children.Add(Wrap(
                "To pick from hundreds more models, add your OpenRouter key in Sources. Models you already have are in the list above.",
                "muted", "small"));
            pick.Extra.Children.Add(Link("Open Sources…", "ConsentModelsSources", () => _openSettings("sources")));
            return pick.Extra;
        }
        var query = new TextBox
        {
            Watermark = "Search models (OpenRouter)",
            MinWidth = 300,
        };
        AutomationProperties.SetAutomationId(query, "ConsentModelsSearch");
        AutomationProperties.SetName(query, "Search models");

        // Rebuilds the results from scratch on every call and shows at most eight hits.
        void Refresh()
        {
            pick.Results.Children.Clear();
            var hits = _search(query.Text);
            if (hits.Count == 0)
            {
                pick.Results.Children.Add(Wrap("No model found. Try fewer words.", "muted", "small"));
                return;
            }
            foreach (var hit in hits.Take(8))
            {
                // Remembered on first sight, so a ticked hit has its price and the
                // list built from the ticks can show it once the search clears.
                pick.Known.TryAdd(hit.Key, hit);
                // The line is built from the Known entry, so a model seen earlier keeps its first
                // entry even if the search returns it again.
                pick.Results.Children.Add(ModelLine(pick, pick.Known[hit.Key]));
            }
        }

        // Each change to the text runs the search again.
        query.TextChanged += (_, _) => Refresh();
        pick.Extra.Children.Add(Wrap(
            "Models behind your OpenRouter key. A model you tick is added to your models and paid from the key.",
            "muted", "small"));
        pick.Extra.Children.Add(query);
        pick.Extra.Children.Add(pick.Results);
        // Runs once at build time so the results match the empty query before anyone types.
        Refresh();
        return pick.Extra;
    }

    private void FillModels(ModelPick pick)
    {
        var spec = pick.Section.Spec;
        pick.List.Children.Clear();
        // New models stay in the list only while ticked or offered by the section, so an unticked
        // search hit drops out again. Ticked models come first in the order they were ticked, then
        // required, recommended and plain ones; ties keep the order in which Known yields them.
        var shown = pick.Known.Values.Where(c => !c.IsNew || pick.Order.Contains(c.Key)
            || pick.Section.Choices.Any(x => x.Key == c.Key))
            .OrderBy(c => pick.Order.Contains(c.Key) ? pick.Order.IndexOf(c.Key) : int.MaxValue)
            .ThenBy(c => c.Role == ModelRole.Required ? 0 : c.Role == ModelRole.Recommended ? 1 : 2).ToList();
        // Collapsed shows what is ticked plus the required and recommended ones;
        // the rest is reached through "Change models…".
        var visible = pick.Expanded ? shown
            : shown.Where(c => pick.Order.Contains(c.Key) || c.Role != ModelRole.Plain).Take(CollapsedRows).ToList();
        // When expanded every shown model is listed; when collapsed the list holds at most six of
        // the ticked, required or recommended ones.
        foreach (var choice in visible)
            pick.List.Children.Add(ModelLine(pick, choice));
        // With ten shown and six visible this adds "and 4 more of yours".
        if (!pick.Expanded && shown.Count > visible.Count)
            pick.List.Children.Add(Wrap("and " + Number(shown.Count - visible.Count)
                + " more of yours under “Change models…”", "muted", "small"));
        if (visible.Count == 0)
            pick.List.Children.Add(Wrap("None of your models can answer this site yet.", "muted"));
        var need = spec.Min == spec.Max ? "the site uses " + Number(spec.Max)
            : "the site uses " + Number(spec.Min) + " to " + Number(spec.Max);
        // For example, "2 ticked · the site uses 1 to 3".
        pick.Count.Text = Number(pick.Order.Count) + " ticked · " + need;
        UpdateAllow();
    }

    /// <summary>One model as a line with a tick box.</summary>
    private Control ModelLine(ModelPick pick, ModelChoice choice)
    {
        // Once the site's maximum is reached, unticked boxes are disabled while ticked ones stay
        // enabled so they can be unticked: with a maximum of 2 and two ticked, every other box is
        // greyed.
        var ticked = pick.Order.Contains(choice.Key);
        var stop = !ticked && pick.Order.Count >= pick.Section.Spec.Max;

        var box = new CheckBox { IsChecked = ticked, IsEnabled = choice.Ready && !stop, MinWidth = 0, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Top };
        AutomationProperties.SetAutomationId(box, "ConsentModel-" + choice.Key);
        AutomationProperties.SetName(box, choice.Name + ", " + choice.Where + ", " + choice.Cost);
        box.IsCheckedChanged += (_, _) =>
        {
            // The contains check keeps the tick order free of duplicates.
            if (box.IsChecked == true) { if (!pick.Order.Contains(choice.Key)) pick.Order.Add(choice.Key); }
            else pick.Order.Remove(choice.Key);
            // This rebuilds the whole list, replacing this very line with a new one that reflects
            // the new count and which boxes are disabled.
            FillModels(pick);
            // The search results follow the ticks while the search is open.
            if (pick.Extra.IsVisible && pick.Results.Children.Count > 0) RefreshResultTicks(pick);
        };
        var name = Wrap(choice.Name, "strong");
        name.FontSize = 14;
        var mid = Column(1, name,
            Wrap(choice.Where + " · " + choice.Cost + (choice.Note is { Length: > 0 } n ? " · " + n : ""), "muted", "small"));
        // Plain models get an empty panel so the chip column stays in place.
        var tag = choice.Role switch
        {
            ModelRole.Required => Chip("required", "ink"),
            ModelRole.Recommended => Chip("recommended", "outline"),
            _ => (Control)new Panel(),
        };
        var line = Columns("Auto,*,Auto", box, mid, tag);
        mid.Margin = new Thickness(8, 0, 6, 0);
        if (!choice.Ready) line.Opacity = 0.6; // not ready: it cannot be ticked
        return line;
    }

    /// <summary>Repaints the search results so their ticks follow the list.</summary>
    private void RefreshResultTicks(ModelPick pick)
    {
        // Each result line is a grid whose first checkbox carries the model key in its automation
        // id; a "No model found" note is not a grid, so no boxes are found and nothing changes.
        var boxes = pick.Results.Children.OfType<Grid>().Select(g => g.Children.OfType<CheckBox>().First()).ToList();
        if (boxes.Count == 0) return;
        // The key is recovered by stripping the "ConsentModel-" prefix from the automation id.
        var ticked = boxes.Select(c => AutomationProperties.GetAutomationId(c)?.Substring("ConsentModel-".Length) ?? "").ToList();
        // The same keys are rebuilt in the same order, so only the ticks and enabled states
        // change.
        pick.Results.Children.Clear();
        foreach (var key in ticked)
        {
            // Keys no longer known are skipped rather than drawn.
            if (!pick.Known.TryGetValue(key, out var choice)) continue;
            pick.Results.Children.Add(ModelLine(pick, choice));
        }
    }

    /// <summary>At least the site's <c>min</c> models, and a set the planner
    /// accepts for the site's requirements.</summary>
    private static bool Satisfied(ModelPick pick)
    {
        // Every ticked key is in Known, since ticks come only from lines built from Known entries
        // or the section's choices.
        var ids = pick.Order.Select(k => pick.Known[k].ModelId).ToList();
        // The count is checked first, so the planner is not asked while fewer than Min models are
        // ticked.
        return pick.Order.Count >= pick.Section.Spec.Min
            && ModelPlanner.Satisfies(pick.Section.Spec, ids);
    }

    private void UpdateAllow()
    {
        // A required skill without models that no source can serve blocks Allow outright.
        var blocked = _model.Rows.Any(r => r.Required && r.Models == null && !r.CanServe);
        // A required model set that is not left off must satisfy its spec; with Min 2 and one
        // tick, Allow stays disabled.
        var modelsBlocked = _picks.Any(p => p.Value.Required && !_leftOff.Contains(p.Key) && !Satisfied(p.Value));
        _allow.IsEnabled = !blocked && !modelsBlocked;
    }

    private Control LimitsBlock(LimitsAsk ask)
    {
        var wanted = ask.Wanted;
        var current = ask.Current;
        var lines = new List<string>();
        // Only the limits the site sets appear: wanting 20000 characters against 8000 gives "a
        // text of up to 20,000 characters at once (yours: 8,000)".
        if (wanted.InputChars is { } input)
            lines.Add("a text of up to " + Number(input) + " characters at once (yours: " + Number(current.InputChars) + ")");
        if (wanted.AnswerTokens is { } output)
            lines.Add("answers of up to " + Number(output) + " tokens (yours: " + Number(current.AnswerTokens) + ")");
        if (wanted.CallSeconds is { } seconds)
            lines.Add("waiting up to " + Number(seconds) + " seconds for an answer (yours: " + Number(current.CallSeconds) + ")");
        if (wanted.ParallelCalls is { } parallel)
            lines.Add(Number(parallel) + " questions at once (yours: " + Number(current.ParallelCalls) + ")");
        if (wanted.CallsPerMinute is { } per)
            lines.Add(Number(per) + " questions a minute (yours: " + Number(current.CallsPerMinute) + ")");
        // Starts ticked, so the site's limits are accepted unless the user unticks this box.
        _siteLimits = new CheckBox
        {
            IsChecked = true,
            Content = Wrap("Allow this for the site. You can change it in Limits.", "small"),
            FontSize = 13,
        };
        AutomationProperties.SetAutomationId(_siteLimits, "ConsentSiteLimits");
        AutomationProperties.SetName(_siteLimits, "Allow the limits the site asks for");
        // Each limit becomes its own bullet line under the heading.
        var text = Wrap("The site asks for more room than your limits give it:\n• "
            + string.Join("\n• ", lines), "muted");
        AutomationProperties.SetAutomationId(text, "ConsentLimitsAsk");
        return Box("row", Column(6, text, _siteLimits));
    }

    /// <summary>What has been ticked for one requirement, in the order it was
    /// done, plus every model known to pick from.</summary>
    private sealed class ModelPick(ModelSection section)
    {
        /// <summary>
        /// The section the choices and the spec come from.
        /// </summary>
        public ModelSection Section { get; } = section;
        /// <summary>
        /// Keys in the order they were ticked; this drives both the list order and what Answer
        /// sends.
        /// </summary>
        public List<string> Order { get; } = new();
        /// <summary>
        /// Every choice seen so far, from the section and from searches, keyed by ordinal key.
        /// </summary>
        public Dictionary<string, ModelChoice> Known { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// The list of model lines that FillModels clears and refills.
        /// </summary>
        public StackPanel List { get; } = new() { Spacing = 6 };
        /// <summary>
        /// Shows how many models are ticked against what the site uses.
        /// </summary>
        public TextBlock Count { get; } = new() { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// The search or Sources part, hidden until "Change models…" is clicked.
        /// </summary>
        public StackPanel Extra { get; } = new() { Spacing = 6, IsVisible = false };
        /// <summary>
        /// Search result lines, rebuilt by Refresh and RefreshResultTicks.
        /// </summary>
        public StackPanel Results { get; } = new() { Spacing = 6 };
        /// <summary>
        /// Whether the list shows every model or only the collapsed rows.
        /// </summary>
        public bool Expanded { get; set; }
        /// <summary>
        /// Copied from the row; only required picks can disable Allow.
        /// </summary>
        public bool Required { get; set; }
    }
}
