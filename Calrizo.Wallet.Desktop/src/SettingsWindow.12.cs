/*
 * Builds and keeps current the wallet's settings window: a sidebar of tabs with a footer showing
 * today's spending against the daily wallet limit, beside a scrolling area that holds one page at
 * a time. Render rebuilds the current page from scratch on every call, reading the settings store,
 * activity log, engine and registry, and hands a new panel to the one builder method that matches
 * the page id. Controls on a page write their change straight through the store, registry or
 * engine, and most then call Render again so the page shows what was stored. A half-second timer
 * redraws when Invalidate has marked the window dirty, and it also redraws the sites page once its
 * drawing is over 30 seconds old. A redraw of the same page keeps its scroll position, while
 * moving to another page does not restore it.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Sources;
using Brushes = Avalonia.Media.Brushes;
using AComboBox = Avalonia.Controls.ComboBox;
using Path = Avalonia.Controls.Shapes.Path;

namespace Calrizo.Wallet.Desktop;

/// <summary>The settings window: sites, sources and fallbacks, limits, agents and the activity log.
/// Tabs on the left, one page on the right, near white, the wallet's ordinary background.</summary>
internal sealed class SettingsWindow : Window
{
    // Sites first: who you have allowed is the answer most visitors want, and also the one
    // that needs no knowledge of the rest.
    private static readonly (string Id, string Title, string Glyph)[] Pages =
    {
        ("sites", "Sites", "M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M2,12 L22,12 M12,2 C16,6 16,18 12,22 M12,2 C8,6 8,18 12,22"),
        ("sources", "Sources", "M3,4 L21,4 L21,16 L3,16 Z M8,20 L16,20 M12,16 L12,20"),
        ("skills", "Skills & fallbacks", "M2,12 L20,12 M14,6 L20,12 L14,18"),
        ("limits", "Limits", "M3,17 A9,9 0 0 1 21,17 M12,17 L16,10"),
        ("activity", "Activity", "M5,6 L19,6 M5,12 L19,12 M5,18 L14,18"),
        ("agents", "Agents", "M3,4 L21,4 L21,16 L3,16 Z M8,20 L16,20 M12,16 L12,20"), ("connect", "Connect your AI agent", "M6,12 L18,12 M12,6 L12,18"),
        ("help", "Help", "M8,9 A4,4 0 1 0 8,17 A4,4 0 1 0 8,9 Z M12,13 L21,13 M18,13 L18,16 M21,13 L21,16"),       // a key
    };
    /// <summary>
    /// Hours of disuse before a site is paused, each with the label the combo box shows; the zero
    /// value carries the label "never". PauseSetting adds a stored value that is missing from this
    /// list as an extra item.
    /// </summary>
    private static readonly (int Value, string Label)[] PauseChoices =
    {
        (0, "never"), (1, "an hour"), (24, "a day"), (168, "a week"),
    };
    /// <summary>
    /// Entries per page on the activity log. It is static, so a size chosen in one window carries
    /// over to any later settings window in the same process.
    /// </summary>
    private static int _activitySize = 50;
    /// <summary>
    /// The sizes offered in the activity pager's combo box; ActivityPager selects the first of them
    /// when _activitySize is not among them.
    /// </summary>
    private static readonly int[] PageSizes = { 50, 100, 200 };

    /// <summary>
    /// The services every page reads and writes: store, engine, registry, activity log, sources,
    /// secrets, pairings and the openers for other windows.
    /// </summary>
    private readonly WalletServices _w;
    private readonly ListBox _tabs;
    /// <summary>
    /// The stroke path of each tab's icon, keyed by page id, kept so that PaintTabs can recolour
    /// the icons without rebuilding the list.
    /// </summary>
    private readonly Dictionary<string, Path> _tabGlyphs = new();
    /// <summary>
    /// Holds the one page currently drawn; its Tag records that page's id, which is how Render
    /// tells a redraw of the same page from a change of page.
    /// </summary>
    private readonly ScrollViewer _content;
    private readonly TextBlock _todayText;
    private readonly ProgressBar _todayBar;
    /// <summary>
    /// Ticks every 500 ms on the UI thread at background priority, and is stopped when the window
    /// closes.
    /// </summary>
    private readonly DispatcherTimer _refresh;
    /// <summary>
    /// The current page id. Show and the tab handler only assign ids taken from Pages, so it always
    /// names a known page.
    /// </summary>
    private string _page = "sites";
    /// <summary>
    /// Set by Invalidate, and cleared by the timer just before it redraws.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// _rendered is when Render last ran, on any page; the timer redraws the sites page once this
    /// is more than 30 seconds old. _activityPage is the zero-based page of the activity log, reset
    /// to 0 whenever the activity tab is picked in the sidebar.
    /// </summary>
    private DateTimeOffset _rendered; private int _activityPage;

    /// <summary>
    /// Builds the sidebar, footer and content viewer once; afterwards only the page inside the
    /// viewer is replaced. It ends by showing the sites page, which performs the first Render.
    /// </summary>
    public SettingsWindow(WalletServices services)
    {
        _w = services;
        Title = "Agent wallet";
        Width = 940; Height = 680; MinWidth = 720; MinHeight = 480;
        Background = Brushes.White;
        // The window icon is opened from the application's embedded assets.
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Calrizo.Wallet/Assets/app.ico")));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Single selection, so exactly one tab is highlighted; each item's Tag holds the page id
        // that Render switches on.
        _tabs = new ListBox { SelectionMode = SelectionMode.Single, Classes = { "sidebar" } };
        AutomationProperties.SetAutomationId(_tabs, "SettingsTabs");
        foreach (var page in Pages)
        {
            var icon = Ui.Glyph(page.Glyph, Ui.Brush("Ink2"), 16, 2);
            // Relies on Ui.Glyph returning a Viewbox around a Canvas whose first child is the
            // Path. Any other shape makes these casts throw an InvalidCastException here.
            _tabGlyphs[page.Id] = (Path)((Canvas)((Viewbox)icon).Child!).Children[0];
            var item = new ListBoxItem
            {
                Content = Ui.Row(10, icon, Ui.Text(page.Title)),
                Tag = page.Id,
            };
            // The automation id and name let UI automation find each tab by its page id and by its
            // visible title.
            AutomationProperties.SetAutomationId(item, "Tab-" + page.Id);
            AutomationProperties.SetName(item, page.Title);
            _tabs.Items.Add(item);
        }
        _tabs.SelectionChanged += (_, _) =>
        {
            // Show assigns _page before it sets SelectedIndex. The selection change this causes
            // arrives here with page equal to _page and is ignored, so the page is not drawn
            // twice.
            if (_tabs.SelectedItem is ListBoxItem { Tag: string page } && page != _page)
            {
                _page = page;
                // Choosing the activity tab in the sidebar always opens the log at its first page;
                // Show does not reset the log page.
                if (page == "activity") { _activityPage = 0; }
                PaintTabs();
                Render();
                // Opening the sites page clears the engine's badge, as Show also does.
                if (page == "sites") { _w.Engine.ClearBadge(); }
            }
        };

        _content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Avalonia's viewport is exactly its bounds, so a page is kept at the window width
        // and never wider: the default would give the horizontal scrollbar something to show.
        _content.SizeChanged += (_, _) => ResizePageToViewport();

        // Footer figures: today's wallet spending against the daily wallet limit, refreshed at the
        // top of every Render whatever the page.
        _todayText = new TextBlock { FontFamily = Ui.SignFace, FontWeight = FontWeight.Bold, FontSize = 17 };
        _todayBar = new ProgressBar { Minimum = 0, Maximum = 1, Classes = { "meter" } };
        var foot = Ui.Column(4,
            Ui.Text("Wallet today", "muted", "small"), _todayText, _todayBar);
        foot.Margin = new Thickness(16, 12, 16, 16);

        var sidebar = new DockPanel { Background = Ui.Brush("Field") };
        var header = Ui.Row(8,
            new Image
            {
                Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Calrizo.Wallet/Assets/icon-192.png"))),
                Width = 22, Height = 22,
            },
            Ui.Text("Agent wallet", "h2"));
        header.Margin = new Thickness(16, 16, 16, 10);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        sidebar.Children.Add(header);
        sidebar.Children.Add(foot);
        // Added last so that the DockPanel's default last-child fill gives the tab list all the
        // space between the header docked at the top and the footer docked at the bottom.
        sidebar.Children.Add(_tabs);
        var border = new Border
        {
            Child = sidebar,
            BorderBrush = Ui.Brush("WinRule"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Width = 210,
        };
        // Two grid columns: the 210-wide sidebar in the Auto column, and the content viewer taking
        // the rest.
        Content = Ui.Columns("Auto,*", border, _content);

        // Live while the wallet is open: a page is redrawn when something changed, and the
        // sites page also every 30 seconds so its activity dots stay current.
        _refresh = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) =>
        {
            // Redraws only when the window is dirty, or when the sites page is showing and its
            // last drawing is more than 30 seconds old. On any other page, a clean window is not
            // redrawn by the timer.
            if (!_dirty && !(_page == "sites" && DateTimeOffset.UtcNow - _rendered > TimeSpan.FromSeconds(30))) { return; }
            // Cleared before Render, so an Invalidate that arrives after this point is kept for
            // the next tick rather than lost.
            _dirty = false;
            Render();
        });
        _refresh.Start();
        // Stopping the timer here ends the redraws once the window is closed.
        Closed += (_, _) => _refresh.Stop();
        // The window opens on the sites page, which also clears the badge.
        Show("sites");
    }

    private void PaintTabs()
    {
        // Every glyph is the colour of its own tab, so the active one cannot be missed.
        foreach (var (id, path) in _tabGlyphs) { path.Stroke = Ui.Brush(id == _page ? "Sign" : "Ink2"); }
    }

    /// <summary>
    /// Only marks the window. The redraw comes on the timer's next tick, within about 500 ms, so
    /// several calls in a row cost a single Render.
    /// </summary>
    public void Invalidate() => _dirty = true;

    /// <summary>Makes a page current and draws it; an unknown id keeps the current page.</summary>
    public void Show(string page)
    {
        // An id that is not in Pages leaves _page as it was, so the current page is simply
        // redrawn.
        _page = Pages.Any(p => p.Id == page) ? page : _page;
        // Moves the sidebar selection to match; see the tab handler for why this does not render a
        // second time.
        _tabs.SelectedIndex = Array.FindIndex(Pages, p => p.Id == _page);
        PaintTabs();
        Render();
        if (_page == "sites") { _w.Engine.ClearBadge(); }
    }

    /// <summary>
    /// Updates the footer, then builds the current page into a new panel and swaps it in, keeping
    /// the scroll offset when the same page is drawn again.
    /// </summary>
    private void Render()
    {
        // Today's spending summed across all sites; the second value, the call count, is not
        // needed for the footer.
        var (spent, _) = _w.Activity.Today(DateTimeOffset.UtcNow);
        // The daily wallet limit is stored as text; 1.00m is the default passed to Money.Parse
        // along with it.
        var limit = Money.Parse(_w.Store.Read(s => s.Limits.WalletPerDay), 1.00m);
        _todayText.Text = Money.Show(spent) + " of " + Money.Show(limit);
        // The bar runs from 0 to 1. Spending 0.30 against a limit of 1.00 gives 0.3, spending 1.50
        // is capped at 1, and a zero limit shows an empty bar instead of dividing a decimal by
        // zero, which would throw.
        _todayBar.Value = limit == 0 ? 0 : (double)Math.Min(1m, spent / limit);
        _rendered = DateTimeOffset.UtcNow;
        // Rebuilding the page must not snap the scroll position back to the top: a button
        // whose handler re-renders would otherwise scroll the visitor's page out from
        // under them. A real navigation still starts at the top.
        var scrolled = _content.Offset;
        // A fresh panel on each call. Every builder appends its controls to it, so nothing of the
        // previous drawing is reused.
        var page = new StackPanel { Spacing = 14, Margin = new Thickness(28, 22, 28, 28) };
        switch (_page)
        {
            case "sites": SitesPage(page); break;
            case "sources": SourcesPage(page); break;
            case "skills": SkillsPage(page); break;
            case "limits": LimitsPage(page); break;
            case "agents": AgentsPage(page); break;
            case "connect": ConnectAgentPage(page); break;
            case "help": HelpPage(page); break;
            // Any id without its own case draws the activity log; among the ids in Pages, only
            // "activity" reaches this case.
            default: ActivityPage(page); break;
        }
        // The id of the page drawn last time, read before Tag is overwritten; it is null on the
        // first Render.
        var previous = _content.Tag as string;
        // A page never scrolls sideways: it is sized to the viewport's width, so lists and text wrap.
        page.HorizontalAlignment = HorizontalAlignment.Stretch;
        _content.Content = page;
        _content.Tag = _page;
        // Called directly because the viewer's own size has not changed, so its SizeChanged
        // handler would not size the new page.
        ResizePageToViewport();
        if (previous == _page)
        {
            // Restored after the layout pass so the new height is already placed;
            // posted at Loaded priority so the viewport extent exists to accept it.
            Dispatcher.UIThread.Post(() => _content.Offset = scrolled, DispatcherPriority.Loaded);
        }
    }

    /// <summary>The page follows the viewport's width exactly: without this a page that is
    /// wider than its window offers a horizontal scroll bar on every screen, because a card
    /// is as wide as its own longest item no matter how it wraps itself.</summary>
    private void ResizePageToViewport()
    {
        // Nothing to size before the first page has been set.
        if (_content.Content is not Control page) { return; }
        // The viewer's width is 0 before its first layout. The page is left unsized then, and
        // SizeChanged calls this again once the width is known.
        if (_content.Bounds.Width > 0)
        {
            // The page margins are 28 on each side, so a viewer 700 wide gives a page 644 wide.
            // Math.Max stops a viewer narrower than 56 from producing a negative width.
            page.Width = Math.Max(0, _content.Bounds.Width - page.Margin.Left - page.Margin.Right);
        }
    }

    /// <summary>
    /// Every page opens with this: a large title over a wrapped, muted subtitle.
    /// </summary>
    private static void Head(StackPanel page, string title, string sub) =>
        page.Children.Add(Ui.Column(2, Ui.Text(title, "h1"), Ui.Wrap(sub, "muted")));

    /// <summary>
    /// A section heading, with an optional control pushed to the right edge in an Auto column.
    /// </summary>
    private static Control Section(string title, Control? right = null)
        => right is null ? Ui.Text(title, "h2") : Ui.Columns("*,Auto", Ui.Text(title, "h2"), right);

    private void SitesPage(StackPanel page)
    {
        Head(page, "Sites", "Every site that asked, and your answer. A site gets the same answer, “AI unavailable”, whether you declined, blocked it or have no wallet.");
        page.Children.Add(PauseSetting());

        // Sites ordered by the engine's last-seen time, newest first. A site the engine has never
        // seen sorts last, because its null becomes DateTimeOffset.MinValue.
        var sites = _w.Store.Snapshot().Sites.OrderByDescending(s => _w.Engine.LastSeen(s) ?? DateTimeOffset.MinValue).ToList();
        // With no sites, the page ends after the pause setting and this note.
        if (sites.Count == 0)
        {
            page.Children.Add(Ui.Wrap("No site has asked yet. When a page asks to use your AI after your click, a short notice appears above the tray.", "muted"));
            return;
        }
        foreach (var site in sites) { page.Children.Add(SiteCard(site)); }
    }

    private Control PauseSetting()
    {
        // The stored pause threshold in hours, read once each time the page is drawn.
        var hours = _w.Store.Read(s => s.Limits.PauseUnusedAfterHours);
        var choice = new AComboBox { MinWidth = 110 };
        AutomationProperties.SetAutomationId(choice, "PauseUnusedAfter");
        AutomationProperties.SetName(choice, "Pause a site after it goes unused for");
        foreach (var (value, label) in PauseChoices) { choice.Items.Add(new ComboBoxItem { Content = label, Tag = value }); }
        // A stored value that is not a preset, such as 48, still gets an item of its own, labelled
        // by WalletEngine.Hours. The combo therefore shows the value in force instead of an empty
        // selection.
        if (Array.FindIndex(PauseChoices, c => c.Value == hours) < 0)
        {
            choice.Items.Add(new ComboBoxItem { Content = WalletEngine.Hours(hours), Tag = hours });
        }
        // Selects the item whose Tag equals the stored hours. This runs before the handler below
        // is attached, so it writes nothing.
        choice.SelectedIndex = choice.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (int)i.Tag! == hours);
        choice.SelectionChanged += (_, _) =>
        {
            // Writes only when the chosen value differs from the stored one, then redraws so the
            // page shows the new setting.
            if (choice.SelectedItem is ComboBoxItem { Tag: int value } && value != _w.Store.Read(s => s.Limits.PauseUnusedAfterHours))
            {
                _w.Store.Update(s => s.Limits.PauseUnusedAfterHours = value);
                Render();
            }
        };
        return Ui.Column(4,
            Ui.Row(8, Ui.Text("Pause a site after it goes unused for", "strong"), choice),
            Ui.Wrap("A paused site keeps what you allowed, but nothing runs for it on its own: its open sessions end, it does not reconnect by itself, and its next request, after your click, asks you to resume.", "muted", "small"));
    }

    /// <summary>A small coloured dot beside a site's address: green for a site used in the
    /// last few minutes, amber for one used today, grey otherwise; the time of the last use
    /// on hover, and the state again for a screen reader.</summary>
    private static Control ActivityDot(DateTimeOffset? last, out string when)
    {
        // Time elapsed since the last use, measured against the local clock; null when the site
        // has never been seen. A last use in the future gives a negative span, which matches the
        // first case of each switch below.
        var ago = last is null ? (TimeSpan?)null : DateTimeOffset.Now - last.Value;
        // The first matching case wins. A use 2 minutes ago reads "active now", 5 hours ago
        // "active today", and 30 hours ago or never "inactive". "Today" here means within the last
        // 24 hours, not the calendar day.
        var (colour, label) = ago switch
        {
            { } t when t <= TimeSpan.FromMinutes(3) => ("#2e9d57", "active now"),
            { } t when t <= TimeSpan.FromDays(1) => ("#e0a100", "active today"),
            _ => ("#b5bac4", "inactive"),
        };
        // Figures are truncated, not rounded. 59 seconds reads "used just now", 90 minutes "last
        // used 1 h ago", 30 hours "last used yesterday", and 5 days "last used 5 days ago".
        when = ago switch
        {
            null => "never used",
            { TotalMinutes: < 1 } => "used just now",
            { TotalMinutes: < 60 } t => "last used " + ((int)t.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min ago",
            { TotalHours: < 24 } t => "last used " + ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + " h ago",
            { TotalDays: < 2 } => "last used yesterday",
            var t => "last used " + ((int)t.TotalDays).ToString(CultureInfo.InvariantCulture) + " days ago",
        };
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 11, Height = 11,
            Fill = new SolidColorBrush(Color.Parse(colour)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The tooltip joins the state and the time. The accessible name carries only the state,
        // because SiteCard shows the time as text beside the dot.
        ToolTip.SetTip(dot, label + " · " + when);
        AutomationProperties.SetName(dot, label);
        return dot;
    }

    /// <summary>
    /// One card per site: a header with the activity dot, host, last use and status chip; an
    /// explanation; for allowed sites, their skills, budget, connection, models and auto-decide;
    /// then the action buttons.
    /// </summary>
    private Control SiteCard(SiteRecord site)
    {
        // The parse result is ignored; when it yields no host, the next line falls back to the
        // whole origin text.
        _ = Origins.TryParse(site.Origin, out var host, out _);
        if (host.Length == 0) { host = site.Origin; }
        // Non-null while the site is paused; its text also opens the explanation shown for a
        // paused site.
        var pausedAt = _w.Engine.PausedNow(site);
        // The reachability check runs only for allowed sites; any other status leaves needs null.
        var needs = site.Status == SiteStatus.Allowed
            ? MissingRequiredSkill(site, _w.Store.Snapshot(), _w.Sources.All, _w.Sources.Text)
            : null;
        // Cases are tried in order, so an allowed site that is paused shows "Paused" rather than
        // "Allowed". The tone selects the chip's style.
        var (state, tone, explain) = site.Status switch
        {
            SiteStatus.Allowed when pausedAt != null => ("Paused", "orange",
                pausedAt + ". It keeps what you allowed. Press Resume, or its next request, after your click, asks you to resume."),
            SiteStatus.Allowed => ("Allowed", "",
                site.AutoDecide ? "Allowed. Next time the wallet decides on its own, within these limits."
                    : "Allowed within your limits. Each new visit asks again after your click."),
            SiteStatus.Declined => ("Declined", "outline", "You declined last time. It may ask again after your next click."),
            SiteStatus.Blocked => ("Blocked", "ink", "Blocked: its requests never show a notice, and it hears only “AI unavailable”."),
            _ => ("Not allowed yet", "outline", "Not allowed yet. Its next request, after your click, shows the short notice."),
        };
        // A missing skill replaces every other explanation, even for a paused site, and names the
        // first skill that nothing can serve.
        if (needs is not null) { explain = "Allowed, but nothing on this computer can serve " + Vocabulary.SkillName(needs) + "."; }
        var card = new StackPanel { Spacing = 8 };
        // ActivityDot also returns the last-use text, which is shown after the host in the header
        // row.
        var dot = ActivityDot(_w.Engine.LastSeen(site), out var seen);
        AutomationProperties.SetAutomationId(dot, "SiteActivity-" + host);
        var headerRow = Ui.Row(9, dot,
            Ui.Tile("M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M2,12 L22,12 M12,2 C16,6 16,18 12,22 M12,2 C8,6 8,18 12,22", 26, "Sign"),
            Ui.Text(host, "host"), Ui.Text(seen, "muted", "small"));
        ((TextBlock)headerRow.Children[2]).FontSize = 19;
        // The status chip. For a paused allowed site it is wrapped in a button below, so that a
        // click resumes the site.
        Control badge = Ui.Chip(state, tone);
        if (site.Status == SiteStatus.Allowed && pausedAt != null)
        {
            var paused = new Button
            {
                Content = badge,
                HorizontalAlignment = HorizontalAlignment.Right,
                Classes = { "badge" },
            };
            ToolTip.SetTip(paused, "Click to resume");
            AutomationProperties.SetAutomationId(paused, "SitePausedBadge-" + host);
            AutomationProperties.SetName(paused, "Paused. Click to resume");
            // Resumes the site and then redraws, so the card appears without its paused state.
            paused.Click += (_, _) => { _w.Engine.Resume(site.Origin); Render(); };
            badge = paused;
        }
        card.Children.Add(Ui.Columns("*,Auto", headerRow, badge));
        card.Children.Add(Ui.Wrap(explain, "muted"));
        // A summary the site supplied is shown in quotes, and only when there is one.
        if (!string.IsNullOrEmpty(site.Summary))
        {
            card.Children.Add(Ui.Box("field", Ui.Wrap("“" + site.Summary + "”")));
        }
        if (site.Status == SiteStatus.Allowed)
        {
            foreach (var skill in site.Skills)
            {
                card.Children.Add(Ui.Row(8, Ui.Text(Vocabulary.SkillName(skill), "strong"), Ui.Text(skill, "mono")));
            }
            // The number of sessions the engine has open for this origin. 0 adds nothing, 1 adds
            // "1 open session", and 3 adds "3 open sessions".
            var running = _w.Engine.ActiveSessions(site.Origin);
            // The per-session budget is parsed with 0 as its fallback before it is shown.
            card.Children.Add(Ui.Wrap("Up to " + Money.Show(Money.Parse(site.Budget, 0m))
                + " per session · paid fallback: " + (site.PaidAllowed ? "allowed without asking" : "asks first")
                + (running > 0 ? " · " + running.ToString(CultureInfo.InvariantCulture) + " open session" + (running == 1 ? "" : "s") : ""),
                "muted"));
            // The connection line appears only when the site is connected directly or has a
            // pairing. Its two parts are decided independently of each other.
            if (_w.Direct.IsConnected(site.Origin) || _w.Pairings.Get(site.Origin) is not null)
            {
                card.Children.Add(Ui.Wrap(
                    (_w.Direct.IsConnected(site.Origin)
                        ? "Connected without the extension (the wallet's own connection to the site)"
                        : "Not connected now")
                    + (_w.Pairings.Get(site.Origin) is null
                        ? "" : " · paired: the wallet reconnects on its own while “decide on my own” is on"),
                    "muted"));
            }
            // Which models this site may be given, and what it sees of them — a site that
            // asks for several models gets the ones you order here, first.
            if (SiteModelsBlock(site) is { } choice) { card.Children.Add(choice); }
            // The handler writes through the engine and does not redraw, so the explanation above
            // changes only on the next Render.
            var auto = new CheckBox { Content = "Next time, decide on my own within these limits", IsChecked = site.AutoDecide };
            AutomationProperties.SetAutomationId(auto, "SiteAuto-" + host);
            auto.IsCheckedChanged += (_, _) => _w.Engine.SetAutoDecide(site.Origin, auto.IsChecked == true);
            card.Children.Add(auto);
        }
        // Counts requests made without a click that were held back instead of shown, with singular
        // or plural wording.
        if (site.QuietRequests > 0)
        {
            card.Children.Add(Ui.Wrap(site.QuietRequests.ToString(CultureInfo.InvariantCulture)
                + (site.QuietRequests == 1 ? " request" : " requests")
                + " without a click held back: no notice, only a dot on the tray.", "muted"));
        }

        var actions = Ui.Row(8);
        // Pause or Resume, and Revoke, exist only for allowed sites. Each button calls the engine
        // and then Render, so the card reflects the new status.
        if (site.Status == SiteStatus.Allowed)
        {
            actions.Children.Add(pausedAt is null
                ? Ui.Button("Pause", "deny", "SitePause-" + host, () => { _w.Engine.Pause(site.Origin); Render(); }, "small")
                : Ui.Button("Resume", "allow", "SiteResume-" + host, () => { _w.Engine.Resume(site.Origin); Render(); }, "small"));
            actions.Children.Add(Ui.Button("Revoke", "deny", "SiteRevoke-" + host, () => { _w.Engine.Revoke(site.Origin, "revoked in the settings"); Render(); }, "small"));
        }
        // Block or Unblock is offered whatever the status; Unblock is the same engine call with
        // false.
        actions.Children.Add(site.Status == SiteStatus.Blocked
            ? Ui.Button("Unblock", "deny", "SiteUnblock-" + host, () => { _w.Engine.Block(site.Origin, false); Render(); }, "small")
            : Ui.Button("Block", "deny", "SiteBlock-" + host, () => { _w.Engine.Block(site.Origin, true); Render(); }, "small"));
        card.Children.Add(actions);
        if (site.Status == SiteStatus.Blocked)
        {
            // To the site a block is identical to a decline.
            card.Children.Add(Ui.Wrap("To the site, a block looks exactly like a decline or a missing wallet.", "muted", "small"));
        }
        return Ui.Box("card", card);
    }

    /// <summary>The first skill the site needs that nothing on this computer can serve —
    /// no chain, or a chain with nobody on it that has a model — so allowing it would let
    /// the site connect and then fail every request. Null when everything it asks for is
    /// available.</summary>
    internal static string? MissingRequiredSkill(SiteRecord site, WalletSettings settings,
        IEnumerable<ISpeechSource> speechSources, IEnumerable<ITextSource> textSources)
    {
        // Each skill is checked against each language the site declared. A site that declared no
        // languages is checked once, with a null language.
        foreach (var skill in site.Skills)
        {
            foreach (var language in site.Languages.Count == 0 ? new string?[] { null } : site.Languages.Cast<string?>())
            {
                var primary = Vocabulary.PrimaryLanguage(language);
                // Chain choice: the one for this skill and primary language, otherwise the first
                // chain for this skill in any language, otherwise a new empty chain for the skill
                // and language.
                var chain = settings.Chains.FirstOrDefault(c => c.Skill == skill && c.Language == primary)
                    ?? settings.Chains.FirstOrDefault(c => c.Skill == skill)
                    ?? new SkillChain { Skill = skill, Language = primary };
                // A source that has no entry in the settings counts as enabled.
                bool EnabledNow(string id) => settings.Sources.FirstOrDefault(s => s.Id == id)?.Enabled ?? true;
                // Only two skills are checked. For each, the router is asked for a plan, and the
                // skill is reachable when that plan has a first stop; every other skill counts as
                // unreachable.
                var reachable = skill == "text.generate"
                    ? Router.PlanText(chain, textSources, EnabledNow, language).First is not null
                    : skill == "audio.transcribe"
                        ? Router.Plan(chain, speechSources, EnabledNow, language).First is not null
                        : false;   // a predefined skill that has no implementation yet is not served
                // Returns at the first skill and language pair that cannot be served. A site
                // asking for transcription in two languages, with no plan for the second, makes
                // this return "audio.transcribe".
                if (!reachable) { return skill; }
            }
        }
        return null;
    }

    private void SourcesPage(StackPanel page)
    {
        Head(page, "Sources", "The programs that run your models, and your keys. The site never learns which one answered, and a key goes only to its own provider.");
        // One snapshot read for the whole page, so every card on it reflects the same moment.
        var settings = _w.Store.Snapshot();
        page.Children.Add(Ui.Columns("*,Auto",
            Ui.Wrap("Add a model that runs on this PC (or on a home server), or a provider model with your own key. The short wizard tests it before it changes your route.", "muted"),
            Ui.Button("Add a model", "allow", "AddModel", () => _w.Ui.OpenAddModel(null), "small")));
        // Writes the setting on every toggle. There is no redraw, because nothing else on the page
        // depends on it.
        var warmUp = new CheckBox { Content = "Check the models when a site connects", IsChecked = settings.WarmUpOnConnect };
        AutomationProperties.SetAutomationId(warmUp, "WarmUpOnConnect");
        warmUp.IsCheckedChanged += (_, _) => _w.Store.Update(s => s.WarmUpOnConnect = warmUp.IsChecked == true);
        page.Children.Add(Ui.Box("card", Ui.Column(4, warmUp,
            Ui.Wrap("When a site connects, each model it will use does its simplest job once: speech to text transcribes 3 seconds of audio, text writes one short answer. The connection waits for that (a link up to about 100 seconds), so the site's first real request does not meet a model that is still starting. Turn it off to skip this: the first request may then be slow.", "muted", "small"))));

        page.Children.Add(Section("On this PC"));
        // Sources counted as on this PC are those with a kind and no stored key reference.
        var local = settings.Sources.Where(s => s.Kind is not null && s.SecretRef is null).ToList();
        if (local.Count == 0)
        {
            page.Children.Add(Ui.Box("card", Ui.Column(4,
                Ui.Wrap("The wallet holds no model of its own. A model runs in a program on this PC, and the wallet only hands it the request: the Llama app (the easiest start), LM Studio, Ollama, or any OpenAI-compatible server.", "muted"),
                Ui.Wrap("For speech to text, run a speech model in that program (Qwen3-ASR in Llama works well) and add it with Add a model, skill Speech to text.", "muted", "small"),
                Ui.Button("Get Llama", "deny", "SettingsGetLlama", OpenLlamaPage, "small"))));
        }
        else
        {
            List<Control> machineChildren =
            [
                Ui.Wrap("The wallet holds no model of its own: your models run in a program on this PC, and the wallet only hands it the request. Add more with Add a model.", "muted"),
            ];
            // The speech-model hint appears only when none of those local sources lists the
            // transcription skill.
            if (!local.Any(s => s.Skills.Contains("audio.transcribe")))
            {
                machineChildren.Add(Ui.Wrap("There is no speech model yet: run one in that program (Qwen3-ASR in Llama works well) and add it with Add a model, skill Speech to text.", "muted", "small"));
            }
            page.Children.Add(Ui.Box("card", Ui.Column(4,
                machineChildren.ToArray())));
        }

        page.Children.Add(Section("Paid speech (your own key)"));
        // The paid speech source gets the shared source card, with the key editor from KeyExtras
        // below it.
        page.Children.Add(SourceCard(_w.Sources.OpenRouter, settings,
            Ui.Wrap("ElevenLabs Scribe v2 through OpenRouter, with your own key. Stored with Windows DPAPI for your account only; never shown, never logged.", "muted"),
            KeyExtras()));

        page.Children.Add(Section("Added models"));
        // Every source with a kind gets an editable card here, local ones included.
        var added = settings.Sources.Where(s => s.Kind is not null).ToList();
        if (added.Count == 0)
        {
            page.Children.Add(Ui.Box("card", Ui.Wrap("No added models yet. Use Add a model to pick one in a program that runs on this PC, or one behind your own API key.", "muted")));
        }
        else
        {
            foreach (var source in added) { page.Children.Add(AddedSourceCard(source)); }
        }
    }

    private Control AddedSourceCard(SourceSetting source)
    {
        // The registry's view of the same source, used for its display name and state; null when
        // the registry does not list it.
        var info = _w.Registry.ListSources().FirstOrDefault(s => s.Id == source.Id);
        var enabled = new CheckBox { Content = "Use it", IsChecked = source.Enabled };
        AutomationProperties.SetAutomationId(enabled, "AddedSourceEnabled-" + source.Id);
        enabled.IsCheckedChanged += (_, _) =>
        {
            // Enables or disables the source through the registry, naming the window as the actor,
            // then redraws so the state text follows.
            _w.Registry.EnableSource(source.Id, enabled.IsChecked == true, "you in the window");
            Render();
        };
        var edit = Ui.Button("Edit", "deny", "AddedSourceEdit-" + source.Id, () => _w.Ui.OpenAddModel(source.Id), "small");
        var remove = Ui.Button("Remove", "deny", "AddedSourceRemove-" + source.Id, () =>
        {
            // The two flags are passed to RemoveSource as they stand, and the page is redrawn
            // afterwards.
            _w.Registry.RemoveSource(source.Id, "you in the window", false, true);
            Render();
        }, "small");
        var invalid = _w.Sources.InvalidTextSources.FirstOrDefault(x => x.Id == source.Id);
        // When the text sources report this source as invalid, their message replaces the
        // registry's state text. Without registry info, the "configured" fallback below is used
        // instead.
        if (invalid is not null && info is not null) { info = info with { StateText = "invalid: " + invalid.Message }; }
        var state = info?.StateText ?? "configured";
        // A source with no skills is treated as a text source, as AddedSourceOrder and OfferRow
        // also treat it.
        var skillNames = string.Join(", ", source.Skills.Count == 0
            ? new List<string> { "text.generate" } : source.Skills);
        // For a source with no skills, no languages and no registry state, the subtitle reads
        // "configured · text.generate · any language".
        var subtitle = state + " · " + skillNames + (source.Languages.Count == 0 ? " · any language" :
            " · " + string.Join(", ", source.Languages));
        if (source.LabelFromAgent) { subtitle += " · label supplied by agent"; }
        var actions = Ui.Row(8, enabled, edit, remove);
        var order = AddedSourceOrder(source);
        var body = Ui.Column(7,
            Ui.Columns("*,Auto", Ui.Column(2, Ui.Wrap(info?.Name ?? source.Label ?? source.Model ?? source.Id, "h2"),
                Ui.Wrap(source.Id, "mono", "small")), actions),
            Ui.Wrap(subtitle, "muted"),
            Ui.Wrap((source.Endpoint ?? "No endpoint") + (source.Model is null ? "" : " · " + source.Model), "mono", "small"));
        // Present only for sources that do text; see OfferRow.
        if (OfferRow(source) is { } offer)
        {
            body.Children.Add(offer);
        }
        body.Children.Add(order);
        return Ui.Box("card", body);
    }

    private Control AddedSourceOrder(SourceSetting source)
    {
        var box = new StackPanel { Spacing = 5 };
        // The same no-skills rule as the card's subtitle. Distinct keeps a skill that is listed
        // twice from drawing two rows.
        var skills = source.Skills.Count == 0 ? new List<string> { "text.generate" } : source.Skills;
        foreach (var skill in skills.Distinct(StringComparer.Ordinal))
        {
            // Only each skill's language-neutral chain is edited here; chains tied to a language
            // are left to the skills page.
            var chain = _w.Registry.ListChains(skill).FirstOrDefault(c => c.Language is null);
            // A copy of the order, or an empty list when the skill has no neutral chain.
            var ids = chain?.OrderedSourceIds.ToList() ?? new List<string>();
            var index = ids.FindIndex(id => id == source.Id);
            // A source missing from the order gets only an Add button, which appends the source at
            // the end. With no chain at all, the order written holds just this source.
            if (index < 0)
            {
                box.Children.Add(Ui.Row(8, Ui.Text(Vocabulary.SkillName(skill) + " order", "label"),
                    Ui.Button("Add to order", "deny", "AddedSourceOrderAdd-" + SafeId(source.Id) + "-" + SafeId(skill),
                        () => { ids.Add(source.Id); _w.Registry.SetOrder(skill, null, ids, "you in the window"); Render(); }, "small")));
                continue;
            }
            // Ids go through SafeId so that the automation ids hold only letters, digits and
            // dashes.
            var up = Ui.Button("↑", "deny", "AddedSourceOrderUp-" + SafeId(source.Id) + "-" + SafeId(skill),
                () => MoveAddedSourceOrder(skill, source.Id, -1), "square");
            var down = Ui.Button("↓", "deny", "AddedSourceOrderDown-" + SafeId(source.Id) + "-" + SafeId(skill),
                () => MoveAddedSourceOrder(skill, source.Id, 1), "square");
            // The arrows are disabled at the ends: at position 1 of 3 only down works, and at 3 of
            // 3 only up.
            up.IsEnabled = index > 0;
            down.IsEnabled = index < ids.Count - 1;
            box.Children.Add(Ui.Row(8, Ui.Text(Vocabulary.SkillName(skill) + " order", "label"),
                Ui.Text((index + 1).ToString(CultureInfo.InvariantCulture) + " of " + ids.Count.ToString(CultureInfo.InvariantCulture), "muted", "small"),
                up, down));
        }
        return Ui.Box("field", box);
    }

    private void MoveAddedSourceOrder(string skill, string sourceId, int by)
    {
        // Reads the order again when clicked instead of using the list captured when the page was
        // drawn, so the swap applies to the order as stored at that moment.
        var chain = _w.Registry.ListChains(skill).FirstOrDefault(c => c.Language is null)?.OrderedSourceIds.ToList();
        if (chain is null) { return; }
        var from = chain.FindIndex(id => id == sourceId);
        var to = from + by;
        // Nothing is written when the source is no longer in the order, or when the move would go
        // past either end.
        if (from < 0 || to < 0 || to >= chain.Count) { return; }
        (chain[from], chain[to]) = (chain[to], chain[from]);
        // Swaps neighbours: with the order a, b, c, moving b by -1 gives b, a, c.
        _ = _w.Registry.SetOrder(skill, null, chain, "you in the window");
        Render();
    }

    /// <summary>
    /// Maps each character that is not a letter or digit to a dash and keeps the length, so "my
    /// model:1" becomes "my-model-1".
    /// </summary>
    private static string SafeId(string value)
        => new(value.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());

    /// <summary>
    /// A count of zero or less is read as no restriction.
    /// </summary>
    private static string LanguageCountText(ISpeechSource source)
        => source.LanguageCount <= 0 ? "any language" : source.LanguageCount.ToString(CultureInfo.InvariantCulture) + " languages";

    private void OpenLlamaPage()
    {
        // UseShellExecute hands the address to the system's default handler. The returned Process,
        // if there is one, is disposed at once, since nothing watches it.
        try { Process.Start(new ProcessStartInfo("https://llama.app") { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _w.Ui.ShowInfo(new InfoModel("Llama", "Could not open the browser. Go to https://llama.app yourself."));
        }
    }

    /// <summary>A source's name, what it does, what it costs on a clip and how it stands:
    /// the measured speed when there is one, otherwise a note that nothing is measured yet.</summary>
    private Control SourceCard(ISpeechSource source, WalletSettings settings, Control description, Control? extras)
    {
        // A source with no settings entry is shown as in use, matching the default of true used
        // elsewhere on this page.
        var enabled = new CheckBox
        {
            Content = "Use it",
            IsChecked = settings.Sources.FirstOrDefault(x => x.Id == source.Id)?.Enabled ?? true,
        };
        AutomationProperties.SetAutomationId(enabled, "SourceEnabled-" + source.Id);
        AutomationProperties.SetName(enabled, "Use " + source.Name);
        // Toggling writes through the registry without a redraw.
        enabled.IsCheckedChanged += (_, _) => _w.Registry.EnableSource(source.Id, enabled.IsChecked == true, "you in the window");
        // Either the named languages, or a count from LanguageCountText when the source has no
        // list.
        var languages = source.Languages == null
            ? LanguageCountText(source)
            : string.Join(", ", source.Languages.Select(Vocabulary.LanguageName));
        var tags = new WrapPanel();
        // With a measurement, one decimal is shown: 1.96 seconds appears as "≈ 2.0 s".
        var latency = source.HasMeasuredSeconds ? "≈ " + source.ApproxSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s"
            : "not measured yet";
        // Four label and value tags. For a paid source, the cost is the estimate for a 5-second
        // clip.
        foreach (var (label, value) in new[]
        {
            ("languages", languages), ("runs", source.Runs), ("speed", latency), ("cost", source.Paid ? "≈ " + Money.Show(source.EstimateCost(5)) + " / 5 s" : "no cloud bill"),
        })
        {
            // Each tag is two runs in one TextBlock: the label in the Mono resource font and the
            // sign colour, then the value in the secondary ink.
            var tag = Ui.Box("tag", new TextBlock
            {
                Inlines =
                {
                    new Avalonia.Controls.Documents.Run(label + " ") { FontFamily = (FontFamily)Application.Current!.FindResource("Mono")!,
                        Foreground = Ui.Brush("Sign"), FontSize = 11.5 },
                    new Avalonia.Controls.Documents.Run(value) { FontSize = 12, Foreground = Ui.Brush("Ink2") },
                },
            });
            tag.Margin = new Thickness(0, 0, 6, 4);
            tags.Children.Add(tag);
        }
        // Ready, missing-key and payment-required states each get their own chip. A disabled
        // source reads "Not found", and any other state reads "Failed".
        Border chip = source.State switch
        {
            SourceState.Ready => Ui.Chip("Ready", ""),
            SourceState.MissingKey => Ui.Chip("No key", "outline"),
            SourceState.PaymentRequired => Ui.Chip("Unavailable", "outline"),
            _ => Ui.Chip(source.State == SourceState.Disabled ? "Not found" : "Failed", "ink"),
        };
        var body = Ui.Column(6,
            Ui.Columns("*,Auto,Auto", Ui.Text(source.Name, "h2"), chip, enabled),
            description, tags, Ui.Wrap(source.StateText, "small"));
        enabled.Margin = new Thickness(12, 0, 0, 0);       // the chip may never touch the checkbox — `*,Auto,Auto`
        if (extras is not null) { body.Children.Add(extras); }
        return Ui.Box("card", body);
    }

    private Control KeyExtras()
    {
        var box = new StackPanel { Spacing = 8 };
        // True when the registry reports an API key for that source. It picks the save button's
        // label and decides whether Remove is offered.
        var exists = _w.Registry.ListSources().FirstOrDefault(s => s.Id == "openrouter-scribe")?.HasApiKey == true;
        // Masked input; the watermark only hints at the expected format.
        var key = new TextBox { PasswordChar = '•', Watermark = "sk-or-…", MinWidth = 300 };
        AutomationProperties.SetAutomationId(key, "KeyInput");
        var add = Ui.Button(exists ? "Replace the key" : "Add the key", "deny", "KeySave", () =>
        {
            // An empty field changes nothing.
            if (string.IsNullOrWhiteSpace(key.Text)) { return; }
            var result = _w.Registry.SetApiKeyAsync("openrouter-scribe", key.Text!, "you in the window", false, true).GetAwaiter().GetResult();
            // The field is emptied whether or not the key was accepted. A failure is reported in a
            // separate info window.
            key.Text = "";
            if (!result.Ok)
            {
                _w.Ui.ShowInfo(new InfoModel("API key", result.Message));
            }
            // Redraws so that the button label becomes "Replace the key" once a key exists.
            Render();
        }, "small");
        box.Children.Add(Ui.Row(8, key, add));
        var importButton = Ui.Button("Import from a file…", "deny", "KeyImport", async () =>
        {
            // The picker allows a single file. A cancelled pick returns no files, and nothing
            // happens.
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "A text file with your OpenRouter key",
                AllowMultiple = false,
            });
            // A picked file that TryGetLocalPath cannot map to a local path is ignored.
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            {
                _w.Secrets.ImportFromFile("openrouter", path);
                Render();
            }
        }, "small");
        var actions = Ui.Row(8, importButton);
        // Remove is offered only when a key exists, and it redraws afterwards.
        if (exists) { actions.Children.Add(Ui.Button("Remove the key", "deny", "KeyRemove", () => { _w.Secrets.Remove("openrouter"); Render(); }, "small")); }
        box.Children.Add(actions);
        return box;
    }

    private void SkillsPage(StackPanel page)
    {
        Head(page, "Skills & fallbacks", "Each skill has a route of sources. A source that is off, busy, failing or does not know the language is skipped and the next stop answers. A paid stop runs only if you allow it.");
        var settings = _w.Store.Snapshot();
        // One section per stored chain, in stored order. A chain tied to a language shows that
        // language in its title and in the mono tag.
        foreach (var chain in settings.Chains)
        {
            var title = Vocabulary.SkillName(chain.Skill) + (chain.Language is null ? "" : " · " + Vocabulary.LanguageName(chain.Language));
            page.Children.Add(Section(title, Ui.Text(chain.Skill + (chain.Language is null ? "" : " / " + chain.Language), "mono")));
            var list = new StackPanel { Spacing = 10 };
            // Each stop's id is looked up first among speech sources, then among text sources. A
            // stop that matches neither gets no row, but the numbers given to the rows still count
            // it, since they come from the position in Stops.
            for (var i = 0; i < chain.Stops.Count; i++)
            {
                var stop = chain.Stops[i];
                var source = _w.Sources.All.FirstOrDefault(s => s.Id == stop.SourceId);
                if (source is not null)
                {
                    list.Children.Add(StopRow(chain.Skill, chain.Language, i, chain.Stops.Count, stop, source));
                    continue;
                }
                var other = _w.Sources.FindText(stop.SourceId);
                if (other is not null)
                {
                    list.Children.Add(TextStopRow(chain.Skill, chain.Language, i, chain.Stops.Count, stop, other));
                }
            }
            page.Children.Add(Ui.Box("card", list));
            // What the router would pick, in order, for a few languages and for none, given
            // how the sources are set right now, so turning a source off shows at once.
            var preview = new StackPanel { Spacing = 6 };
            preview.Children.Add(Ui.Text("Manager suggests", "label"));
            // Three fixed language codes and null. For each, the chain used is the one for that
            // primary language, else the skill's language-neutral chain, else the chain being
            // drawn.
            foreach (var language in new[] { "ru", "sk", "en", (string?)null })
            {
                var title2 = language is null ? "Language not given" : Vocabulary.LanguageName(language);
                var chainForLanguage = settings.Chains.FirstOrDefault(c => c.Skill == chain.Skill && c.Language == Vocabulary.PrimaryLanguage(language))
                    ?? settings.Chains.FirstOrDefault(c => c.Skill == chain.Skill && c.Language is null) ?? chain;
                // The router's plan is turned into text; here each source's enabled state comes
                // from settings.Source(id).Enabled.
                var order = chain.Skill == "text.generate"
                    ? Router.ExplainText(Router.PlanText(chainForLanguage, _w.Sources.Text,
                        id => settings.Source(id).Enabled, language))
                    : Router.Explain(Router.Plan(chainForLanguage, _w.Sources.All,
                        id => settings.Source(id).Enabled, language), language);
                preview.Children.Add(Ui.Wrap(title2 + ": " + order, "small"));
            }
            page.Children.Add(Ui.Box("manager", preview));
        }
    }

    /// <summary>
    /// One row of a speech chain: a numbered stop badge, the name with an icon chosen by whether
    /// the source runs on an API key, details and switches, and the move arrows.
    /// </summary>
    private Control StopRow(string skill, string? language, int index, int count, ChainStop stop, ISpeechSource source)
    {
        var name = Ui.Row(8, Ui.Text(source.Name, "strong"),
            Ui.Glyph(source.Runs == "api-key"
                ? "M8,9 A4,4 0 1 0 8,17 A4,4 0 1 0 8,9 Z M12,13 L21,13 M18,13 L18,16 M21,13 L21,16"
                : "M3,4 L21,4 L21,16 L3,16 Z M8,20 L16,20 M12,16 L12,20", Ui.Brush("Ink2"), 13, 2),
            Ui.Text(EngineWhere(source), "muted"));
        // The first stop opens with "First choice · ". The rest reads the language list or count,
        // paid or "no cloud bill", and the source's state.
        var detail = Ui.Wrap((index == 0 ? "First choice · " : "")
            + (source.Languages == null ? LanguageCountText(source) : "only " + string.Join(", ", source.Languages.Select(Vocabulary.LanguageName)))
            + " · " + (source.Paid ? "paid" : "no cloud bill")
            + " · " + source.StateText, "muted");
        var on = new CheckBox { Content = "On", IsChecked = stop.Enabled };
        AutomationProperties.SetAutomationId(on, "StopEnabled-" + source.Id);
        // Toggling writes the stop through the registry without a redraw.
        on.IsCheckedChanged += (_, _) => _w.Registry.SetStopEnabled(skill, language, source.Id, on.IsChecked == true, "you in the window");
        var options = Ui.Row(14, on);
        // Ask-before-paid is offered only for paid sources.
        if (source.Paid)
        {
            var ask = new CheckBox { Content = "Ask before paid", IsChecked = stop.AskBeforePaid };
            AutomationProperties.SetAutomationId(ask, "StopAsk-" + source.Id);
            ask.IsCheckedChanged += (_, _) => _w.Registry.SetAskBeforePaid(skill, language, source.Id, ask.IsChecked == true, "you in the window");
            options.Children.Add(ask);
        }
        // The buttons are made with empty text and then given a chevron glyph. Their accessible
        // names are set separately, because the glyph carries no text.
        var up = Ui.Button("", "deny", "StopUp-" + source.Id, () => Move(skill, language, source.Id, -1), "square");
        up.Content = Ui.Glyph("M6,15 L12,9 L18,15", Ui.Brush("Ink"), 14, 2.2);
        up.IsEnabled = index > 0;
        AutomationProperties.SetName(up, "Move " + source.Name + " up");
        var down = Ui.Button("", "deny", "StopDown-" + source.Id, () => Move(skill, language, source.Id, 1), "square");
        down.Content = Ui.Glyph("M6,9 L12,15 L18,9", Ui.Brush("Ink"), 14, 2.2);
        // index and count come from the chain's Stops, so the last stop cannot move down and the
        // first cannot move up.
        down.IsEnabled = index < count - 1;
        AutomationProperties.SetName(down, "Move " + source.Name + " down");
        var body = Ui.Column(3, name, detail, options);
        body.Margin = new Thickness(12, 0, 12, 0);
        return Ui.Columns("Auto,*,Auto", Ui.Stop(index + 1, index == 0, source.Paid),
            body, Ui.Row(6, up, down));
    }

    /// <summary>
    /// The text-source twin of StopRow. A source with no language list reads "many languages"
    /// instead of a count.
    /// </summary>
    private Control TextStopRow(string skill, string? language, int index, int count, ChainStop stop, ITextSource source)
    {
        var name = Ui.Row(8, Ui.Text(source.Name, "strong"),
            Ui.Glyph(source.Runs == "api-key"
                ? "M8,9 A4,4 0 1 0 8,17 A4,4 0 1 0 8,9 Z M12,13 L21,13 M18,13 L18,16 M21,13 L21,16"
                : "M3,4 L21,4 L21,16 L3,16 Z M8,20 L16,20 M12,16 L12,20", Ui.Brush("Ink2"), 13, 2),
            Ui.Text(EngineWhere(source), "muted"));
        var detail = Ui.Wrap((index == 0 ? "First choice · " : "")
            + (source.Languages == null ? "many languages" : "only " + string.Join(", ", source.Languages.Select(Vocabulary.LanguageName)))
            + " · " + (source.Paid ? "paid" : "no cloud bill")
            + " · " + source.StateText, "muted");
        var on = new CheckBox { Content = "On", IsChecked = stop.Enabled };
        AutomationProperties.SetAutomationId(on, "StopEnabled-" + source.Id);
        on.IsCheckedChanged += (_, _) => _w.Registry.SetStopEnabled(skill, language, source.Id, on.IsChecked == true, "you in the window");
        var options = Ui.Row(14, on);
        if (source.Paid)
        {
            var ask = new CheckBox { Content = "Ask before paid", IsChecked = stop.AskBeforePaid };
            AutomationProperties.SetAutomationId(ask, "StopAsk-" + source.Id);
            ask.IsCheckedChanged += (_, _) => _w.Registry.SetAskBeforePaid(skill, language, source.Id, ask.IsChecked == true, "you in the window");
            options.Children.Add(ask);
        }
        var up = Ui.Button("", "deny", "StopUp-" + source.Id, () => Move(skill, language, source.Id, -1), "square");
        up.Content = Ui.Glyph("M6,15 L12,9 L18,15", Ui.Brush("Ink"), 14, 2.2);
        up.IsEnabled = index > 0;
        AutomationProperties.SetName(up, "Move " + source.Name + " up");
        var down = Ui.Button("", "deny", "StopDown-" + source.Id, () => Move(skill, language, source.Id, 1), "square");
        down.Content = Ui.Glyph("M6,9 L12,15 L18,9", Ui.Brush("Ink"), 14, 2.2);
        down.IsEnabled = index < count - 1;
        AutomationProperties.SetName(down, "Move " + source.Name + " down");
        var body = Ui.Column(3, name, detail, options);
        body.Margin = new Thickness(12, 0, 12, 0);
        return Ui.Columns("Auto,*,Auto", Ui.Stop(index + 1, index == 0, source.Paid),
            body, Ui.Row(6, up, down));
    }

    /// <summary>
    /// Two overloads, so that StopRow and TextStopRow each reach WalletEngine.Where for their own
    /// source type.
    /// </summary>
    private static string EngineWhere(ISpeechSource s) => WalletEngine.Where(s);
    private static string EngineWhere(ITextSource s) => WalletEngine.Where(s);

    private void Move(string skill, string? language, string id, int by)
    {
        // The chain is found by primary language, while SetOrder below receives the language
        // exactly as the row carried it.
        var primary = Vocabulary.PrimaryLanguage(language);
        var chain = _w.Registry.ListChains(skill).FirstOrDefault(c => c.Language == primary)?.OrderedSourceIds.ToList();
        if (chain is null) { return; }
        var from = chain.FindIndex(x => x == id);
        var to = from + by;
        // No write when the id is missing from the order, or when the move would take it past
        // either end.
        if (from < 0 || to < 0 || to >= chain.Count) { return; }
        (chain[from], chain[to]) = (chain[to], chain[from]);
        _w.Registry.SetOrder(skill, language, chain, "you in the window");
        Render();
    }

    private void LimitsPage(StackPanel page)
    {
        Head(page, "Limits", "Limits for each site and for the whole wallet. A call goes ahead only within all of them, and within the limits the site declared itself.");
        var settings = _w.Store.Snapshot();
        // One timestamp for the whole page, so the wallet total and each site's figures come from
        // the same moment.
        var now = DateTimeOffset.UtcNow;
        page.Children.Add(Section("Whole wallet, all sites"));
        var (wallet, calls) = _w.Activity.Today(now);
        page.Children.Add(Ui.Box("card", Ui.Column(10,
            MoneyLimit("Money per day", settings.Limits.WalletPerDay, wallet,
                v => _w.Store.Update(s => s.Limits.WalletPerDay = v), "LimitWalletDay"),
            Ui.Wrap(calls.ToString(CultureInfo.InvariantCulture) + " calls today.", "muted"))));

        // Defaults every site uses unless its own record sets a value.
        page.Children.Add(Section("Every site, unless it has its own"));
        page.Children.Add(Ui.Box("card", Ui.Column(10,
            MoneyLimit("Budget per session (proposed in the consent window)", settings.Limits.DefaultSessionBudget, null,
                v => _w.Store.Update(s => s.Limits.DefaultSessionBudget = v), "LimitSession"),
            MoneyLimit("Money per site per day", settings.Limits.SitePerDay, null,
                v => _w.Store.Update(s => s.Limits.SitePerDay = v), "LimitSiteDay"),
            CountLimit("Calls per site per day", settings.Limits.SiteCallsPerDay, null,
                v => _w.Store.Update(s => s.Limits.SiteCallsPerDay = v), "LimitSiteCalls"))));
        page.Children.Add(Section("Text, every site: size, length, wait"));
        page.Children.Add(TextLimitsCard(null));
        // Only allowed sites get limit sections. Each shows today's money and calls for that
        // origin alone.
        foreach (var site in settings.Sites.Where(s => s.Status == SiteStatus.Allowed))
        {
            _ = Origins.TryParse(site.Origin, out var host, out _);
            var (siteMoney, siteCalls) = _w.Activity.Today(now, site.Origin);
            page.Children.Add(Section("This site: " + host));
            // Money per day and calls per day show the site's own value, or the all-site default
            // when it has none. Changing either one writes the site's own value.
            page.Children.Add(Ui.Box("card", Ui.Column(10,
                MoneyLimit("Budget per session", site.Budget, null,
                    v => _w.Store.Update(s => s.Site(site.Origin).Budget = v), "LimitBudget-" + host),
                MoneyLimit("Money per day", site.PerDay ?? settings.Limits.SitePerDay, siteMoney,
                    v => _w.Store.Update(s => s.Site(site.Origin).PerDay = v), "LimitDay-" + host),
                CountLimit("Calls per day", site.CallsPerDay ?? settings.Limits.SiteCallsPerDay, siteCalls,
                    v => _w.Store.Update(s => s.Site(site.Origin).CallsPerDay = v), "LimitCalls-" + host),
                Ui.Wrap("A new budget per session applies to the site's next session.", "muted", "small"))));
            page.Children.Add(Section("Text for this site: " + host));
            page.Children.Add(TextLimitsCard(site));
        }
    }

    private Control MoneyLimit(string label, string value, decimal? used, Action<string> set, string id)
    {
        // Parsed with 0 as the fallback, and the step buttons start from this parsed amount.
        var amount = Money.Parse(value, 0m);
        var figure = Ui.Text(Money.Show(amount), "figure");
        figure.MinWidth = 64;
        // The step buttons write the new amount as text through set, then redraw so the figure and
        // meter show the stored value.
        var down = Ui.Button("", "deny", id + "-down", () => { set(Money.ToSpec(Money.StepDown(amount))); Render(); }, "square");
        down.Content = Ui.Glyph("M6,12 L18,12", Ui.Brush("Ink"), 14, 2.2);
        AutomationProperties.SetName(down, "Lower: " + label);
        var up = Ui.Button("", "deny", id + "-up", () => { set(Money.ToSpec(Money.StepUp(amount))); Render(); }, "square");
        up.Content = Ui.Glyph("M6,12 L18,12 M12,6 L12,18", Ui.Brush("Ink"), 14, 2.2);
        AutomationProperties.SetName(up, "Raise: " + label);
        var content = Ui.Column(4,
            Ui.Columns("*,Auto", Ui.Text(label), Ui.Row(8, down, figure, up)));
        if (used is { } spent)
        {
            var meter = new ProgressBar { Minimum = 0, Maximum = 1, Classes = { "meter" } };
            // The same rule as the footer bar: capped at 1, and empty when the amount is 0.
            meter.Value = amount == 0 ? 0 : (double)Math.Min(1m, spent / amount);
            content.Children.Add(meter);
            content.Children.Add(Ui.Text(Money.Show(spent) + " of " + Money.Show(amount) + " used today", "muted", "small"));
        }
        return content;
    }

    /// <summary>A whole-number limit with the bounds it honours; the editor never offers
    /// a number the settings would clamp, so what the page shows is what will apply.</summary>
    private Control CountLimit(string label, int value, int? used, Action<int> set, string id)
    {
        // Bounds are 0 to 1,000,000 in steps of 100; the "0" format shows whole numbers.
        var editor = new NumericUpDown
        {
            Value = value, Minimum = 0, Maximum = 1_000_000, Increment = 100, FormatString = "0", Width = 150,
        };
        AutomationProperties.SetAutomationId(editor, id);
        AutomationProperties.SetName(editor, label);
        // Each change is written at once; a cleared editor has no value and writes nothing. There
        // is no redraw, so the "used today" line keeps the old limit until the next Render.
        editor.ValueChanged += (_, e) => { if (e.NewValue is { } v) { set((int)v); } };
        var content = Ui.Column(4,
            Ui.Columns("*,Auto", Ui.Text(label), editor));
        if (used is { } spent)
        {
            content.Children.Add(Ui.Text(spent.ToString(CultureInfo.InvariantCulture)
                + " of " + value.ToString(CultureInfo.InvariantCulture) + " used today", "muted", "small"));
        }
        return content;
    }

    private void AgentsPage(StackPanel page)
    {
        Head(page, "Agents", "AI agents can manage sources and routes by default. Full access is a separate switch for site names and access, limits, built-in sources and agent-supplied keys. No tool lets an agent allow a site, approve a paid call or approve another agent.");
        // Most recently used first; agents never used go last.
        var agents = _w.Store.Snapshot().Agents.OrderByDescending(a => a.LastUsed ?? DateTimeOffset.MinValue).ToList();
        if (agents.Count == 0)
        {
            page.Children.Add(Ui.Box("card", Ui.Wrap("No AI agent has connected yet. Connect Claude Code, Codex, or OpenCode from the page beside this one.", "muted")));
            return;
        }
        foreach (var agent in agents)
        {
            // Shown checked only for an allowed agent that has full access, so a blocked agent
            // always shows it unchecked.
            var full = new CheckBox { Content = "Full access", IsChecked = agent.FullAccess && agent.Status == "allowed" };
            AutomationProperties.SetAutomationId(full, "AgentFull-" + agent.Id);
            full.IsCheckedChanged += (_, _) =>
            {
                // The agent is looked up again by id inside the update, and full access is set
                // only if that agent is still allowed at that moment.
                _w.Store.Update(s =>
                {
                    var current = s.Agents.FirstOrDefault(a => a.Id == agent.Id);
                    if (current is not null) { current.FullAccess = full.IsChecked == true && current.Status == "allowed"; }
                });
                // Logged on every toggle, worded from the checkbox's state, as a change made in
                // the window.
                _w.Activity.Add(new ActivityEntry
                {
                    At = DateTimeOffset.UtcNow,
                    Origin = "wallet",
                    Kind = "agent",
                    Outcome = "changed",
                    Actor = "you in the window",
                    Change = (full.IsChecked == true ? "Granted" : "Removed") + " Full access for " + agent.Name,
                });
            };
            var revoke = Ui.Button("Revoke", "deny", "AgentRevoke-" + agent.Id, () =>
            {
                // Removes every agent with that id, logs the revocation, and redraws so that the
                // card goes away.
                _w.Store.Update(s => s.Agents.RemoveAll(a => a.Id == agent.Id));
                _w.Activity.Add(new ActivityEntry
                {
                    At = DateTimeOffset.UtcNow,
                    Origin = "wallet",
                    Kind = "agent",
                    Outcome = "revoked",
                    Actor = "you in the window",
                    Change = "Revoked " + agent.Name,
                });
                Render();
            }, "small");
            // The last use in local time, in the invariant culture's general short date-time
            // pattern, or "never" when it is unset.
            var last = agent.LastUsed?.ToLocalTime().ToString("g", CultureInfo.InvariantCulture) ?? "never";
            var state = agent.Status == "blocked" ? "Blocked" : "Allowed";
            // An empty text stands in when there is no warning, so the card has the same number of
            // rows either way.
            var warning = AgentIdentity.IsInterpreterPath(agent.ExecutablePath)
                ? Ui.Wrap("This program runs other programs; anything started through it will share this approval.", "muted", "small") : Ui.Text("", "small");
            page.Children.Add(Ui.Box("card", Ui.Column(8,
                Ui.Columns("*,Auto", Ui.Column(3, Ui.Text(agent.Name, "h2"), Ui.Chip(state, agent.Status == "blocked" ? "ink" : "")), Ui.Row(10, full, revoke)),
                Ui.Wrap("Observed parent (wallet observed): " + agent.ExecutablePath, "mono", "small"), warning,
                Ui.Text("Last used " + last, "muted", "small"))));
        }
    }

    private void ConnectAgentPage(StackPanel page)
    {
        Head(page, "Connect your AI agent", "The wallet talks to your agent through calrizo-mcp.exe over a per-user pipe. Start the wallet first; the bridge never starts it and never holds your keys.");
        // The bridge executable's path, worked out each time the page is drawn; see McpPath.
        var exe = McpPath();
        page.Children.Add(Ui.Box("card", Ui.Column(7,
            Ui.Text("MCP server path", "label"),
            Ui.Wrap(exe, "mono", "small"),
            Ui.Wrap("Copy one command into the tool you use. The first connection asks your permission in the wallet.", "muted"))));
        var snippets = AgentSnippets(exe);
        // One read-only box per snippet with a Copy button beside it; the multi-line configuration
        // gets the taller box.
        foreach (var (name, text) in snippets)
        {
            var snippet = new TextBox
            {
                Text = text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                MinHeight = name == "OpenCode" ? 130 : 42,
            };
            snippet.Classes.Add("mono");
            // The snippet box does not keep the mouse wheel for itself: the page still scrolls.
            snippet.PointerWheelChanged += (_, e) => e.Handled = false;
            // Spaces are removed so that each automation id is one token.
            AutomationProperties.SetAutomationId(snippet, "AgentSnippet-" + name.Replace(" ", "", StringComparison.Ordinal));
            var copy = Ui.Button("Copy", "deny", "AgentCopy-" + name.Replace(" ", "", StringComparison.Ordinal), () => Copy(snippet.Text ?? ""), "small");
            page.Children.Add(Ui.Column(6, Ui.Text(name, "h2"), Ui.Columns("*,Auto", snippet, copy)));
        }
        page.Children.Add(Ui.Wrap("Use request_api_key_entry when an agent needs a provider key: the visitor types it in the wallet, and the agent never receives it.", "muted", "small"));
    }

    /// <summary>
    /// Each snippet quotes the path. The third is JSON text, where every backslash must be doubled,
    /// so a path such as C:\Apps\calrizo-mcp.exe appears as C:\\Apps\\calrizo-mcp.exe.
    /// </summary>
    internal static IReadOnlyList<(string Name, string Text)> AgentSnippets(string exe) => new[]
    {
        ("Claude Code", "claude mcp add --transport stdio calrizo-wallet -- \"" + exe + "\""),
        ("Codex", "codex mcp add calrizo-wallet -- \"" + exe + "\""),
        ("OpenCode", "{\n  \"mcp\": {\n    \"calrizo-wallet\": {\n      \"type\": \"local\",\n      \"command\": [\"" + exe.Replace("\\", "\\\\", StringComparison.Ordinal) + "\"],\n      \"enabled\": true\n    }\n  }\n}"),
    };

    /// <summary>
    /// Returns the first candidate that exists: the app folder, then the per-user local application
    /// data folder. When neither exists, the app-folder path is returned anyway, so the page still
    /// has a path to show.
    /// </summary>
    private static string McpPath() => new[]
    {
        System.IO.Path.Combine(AppContext.BaseDirectory, "calrizo-mcp.exe"),
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALRIZO", "wallet-app", "calrizo-mcp.exe"),
    }.FirstOrDefault(File.Exists) ?? System.IO.Path.Combine(AppContext.BaseDirectory, "calrizo-mcp.exe");

    private void Copy(string text)
    {
        // The copy is started and not awaited. With no top level or no clipboard, nothing happens.
        TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text);
    }

    private void HelpPage(StackPanel page)
    {
        Head(page, "Help", "Short articles for people who are not developers. The same articles are available to your AI agent through the help tool.");
        // One card per help topic, with a Read button that opens the full article.
        foreach (var topic in Calrizo.Wallet.Help.HelpCatalog.Topics)
        {
            var title = Calrizo.Wallet.Help.HelpCatalog.Title(topic);
            var open = Ui.Button("Read", "deny", "HelpRead-" + topic, () => _w.Ui.OpenHelp(topic), "small");
            // The preview is the topic's first non-empty line that does not start with '#', with
            // backticks removed. A topic with no such line shows an empty preview.
            var text = (Calrizo.Wallet.Help.HelpCatalog.Get(topic).Split('\n')
                .FirstOrDefault(line => line.Length > 0 && !line.StartsWith('#')) ?? "").Replace("`", "", StringComparison.Ordinal);
            page.Children.Add(Ui.Box("card", Ui.Columns("*,Auto", Ui.Column(3, Ui.Text(title, "h2"), Ui.Wrap(text, "muted", "small")), open)));
        }
    }

    private void ActivityPage(StackPanel page)
    {
        Head(page, "Activity", "Every request and call: when, which site, which source answered, the cost, and the fallback when one happened. The audio and the text are never stored.");
        // Every entry is fetched; paging below is done in memory.
        var all = _w.Activity.Recent(int.MaxValue);
        // The summary counts only successful calls: their number, their total cost and how many
        // used a fallback, followed by the count of all entries.
        var calls = all.Where(e => e.Kind == "call" && e.Outcome == "ok").ToList();
        page.Children.Add(Ui.Text($"{calls.Count} calls · {Money.Show(calls.Sum(e => e.CostValue))} · {calls.Count(e => e.Fallback is not null)} with a fallback ({Entries(all.Count)})", "muted"));
        // Returns before paging. With zero entries, pages would be 0, and Math.Clamp below would
        // be given a range from 0 to -1, which throws.
        if (all.Count == 0)
        {
            page.Children.Add(Ui.Wrap("Nothing yet.", "muted"));
            return;
        }
        // Ceiling division: 120 entries at 50 a page give 3 pages.
        var pages = (all.Count + _activitySize - 1) / _activitySize;
        // Pulls the page back into range after the log or the page size has shrunk.
        _activityPage = Math.Clamp(_activityPage, 0, pages - 1);
        // Page index 2 at 50 a page starts at entry 100 and shows the last 20 of 120.
        var first = _activityPage * _activitySize;
        var shown = all.Skip(first).Take(_activitySize).ToList();
        page.Children.Add(ActivityPager(pages, first, shown.Count, all.Count, withSize: true, where: "Top"));
        var log = new StackPanel();
        log.Children.Add(Ui.Rule(0, 0));
        // Remembers the previous row's day, so a heading is inserted only where the local date
        // changes; each page starts with a heading of its own.
        DateTime? heading = null;
        foreach (var entry in shown)
        {
            var day = entry.At.ToLocalTime().Date;
            if (day != heading) { log.Children.Add(DayHeading(day)); }
            heading = day;
            log.Children.Add(ActivityRow(entry));
        }
        page.Children.Add(log);
        // The bottom pager appears only when there is more than one page and more than ten rows to
        // scroll past.
        if (pages > 1 && shown.Count > 10)
        {
            page.Children.Add(ActivityPager(pages, first, shown.Count, all.Count, withSize: false, where: "Bottom"));
        }
    }

    private static Control DayHeading(DateTime day)
    {
        // Compared against the local date, since ActivityPage converts each entry to local time
        // before taking its date.
        var today = DateTime.Now.Date;
        // Any other day is written out as weekday, day, month name and year, using
        // invariant-culture names.
        var text = day == today ? "Today"
            : day == today.AddDays(-1) ? "Yesterday"
            : day.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture);
        var border = new Border
        {
            Child = Ui.Text(text, "strong", "small"),
            Padding = new Thickness(0, 12, 0, 6),
            BorderBrush = Ui.Brush("WinRule"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        return border;
    }

    /// <summary>
    /// 1 gives "1 entry"; 0 and 2 give "0 entries" and "2 entries".
    /// </summary>
    private static string Entries(int n) => n.ToString(CultureInfo.InvariantCulture) + (n == 1 ? " entry" : " entries");

    private Control ActivityPager(int pages, int first, int count, int total, bool withSize, string where)
    {
        // Shared by the four buttons: clamps the target page, redraws, and then resets the scroll.
        void Go(int to)
        {
            _activityPage = Math.Clamp(to, 0, pages - 1);
            // When the page index is unchanged, Render restores the old offset at Loaded priority,
            // which runs before the Background post below, so the move to the top still applies.
            Render();
            // A new page is shown from its top, once the layout has placed it.
            Dispatcher.UIThread.Post(() => _content.Offset = new Vector(_content.Offset.X, 0), DispatcherPriority.Background);
        }
        // With LastChildFill off, the controls docked right stay at the right edge instead of
        // stretching across the middle.
        var panel = new DockPanel { LastChildFill = false };
        if (withSize)
        {
            var size = new AComboBox { MinWidth = 76 };
            AutomationProperties.SetAutomationId(size, "ActivityPageSize");
            AutomationProperties.SetName(size, "Entries per page");
            foreach (var option in PageSizes)
            {
                size.Items.Add(new ComboBoxItem { Content = option.ToString(CultureInfo.InvariantCulture), Tag = option });
            }
            // Preselects the current size, or the first option when the current size is not
            // offered. This happens before the handler is attached, so it writes nothing.
            size.SelectedIndex = Math.Max(0, Array.IndexOf(PageSizes, _activitySize));
            size.SelectionChanged += (_, _) =>
            {
                // Ignores an empty selection and an unchanged size.
                if (size.SelectedItem is not ComboBoxItem { Tag: int option } || option == _activitySize) { return; }
                // The visitor's place in the log, not its page number, moves to the new size.
                var begining = _activityPage * _activitySize;
                _activitySize = option;
                // On page index 2 at 50 a page, the first entry shown is 100. At 100 a page that
                // becomes page index 1, and at 200 page index 0, so entry 100 stays on screen.
                _activityPage = begining / option;
                Render();
            };
            var bar = Ui.Row(8, Ui.Text("Show", "muted"), size, Ui.Text("per page", "muted"));
            DockPanel.SetDock(bar, Dock.Left);
            panel.Children.Add(bar);
        }
        // where is added to the automation ids, keeping the top and bottom pagers distinct.
        var newest = Ui.Button("« Newest", "deny", "ActivityNewest" + where, () => Go(0), "small");
        var newer = Ui.Button("‹ Newer", "deny", "ActivityNewer" + where, () => Go(_activityPage - 1), "small");
        var older = Ui.Button("Older ›", "deny", "ActivityOlder" + where, () => Go(_activityPage + 1), "small");
        var oldest = Ui.Button("Oldest »", "deny", "ActivityOldest" + where, () => Go(pages - 1), "small");
        // On page 0 only Older and Oldest are enabled; on the last page only Newest and Newer are.
        newest.IsEnabled = newer.IsEnabled = _activityPage > 0;
        older.IsEnabled = oldest.IsEnabled = _activityPage < pages - 1;
        // One-based positions: the second page of 120 at 50 a page reads "51–100 of 120 · page 2
        // of 3".
        var place = Ui.Text(first + 1 + "–" + (first + count) + " of " + total + " · page " + (_activityPage + 1) + " of " + pages, "muted");
        AutomationProperties.SetAutomationId(place, "ActivityPlace" + where);
        place.Margin = new Thickness(6, 0);
        var controls = Ui.Row(6, newest, newer, place, older, oldest);
        DockPanel.SetDock(controls, Dock.Right);
        panel.Children.Add(controls);
        return panel;
    }

    private static Control ActivityRow(ActivityEntry e)
    {
        // The same host fallback as SiteCard: the whole origin when no host is parsed.
        _ = Origins.TryParse(e.Origin, out var host, out _);
        if (host.Length == 0) { host = e.Origin; }
        // For calls, the subject is the skill name, plus the clip length to one decimal and the
        // language when they are present. Changes show their recorded text, link entries are named
        // by their outcome, and any other kind reads as a request.
        var subject = e.Kind switch
        {
            "call" => Vocabulary.SkillName(e.Skill ?? "") + (e.ClipSeconds is { } s ? " · " + s.ToString("0.0", CultureInfo.InvariantCulture) + " s" : "")
                + (e.Language is { } l ? " · " + l : ""),
            "change" or "agent" => e.Change ?? "Wallet settings changed",
            "release" => "Released the grant",
            "link" => e.Outcome switch
            {
                "connected" => "Connected to the site",
                "closed" => "Connection to the site closed",
                "error" => "The site refused the connection",
                _ => "Link from a page",
            },
            _ => "Request to use your AI",
        };
        // Only the details that are present are listed, joined with " · ".
        var detail = new List<string>();
        if (e.Via == "link") { detail.Add("via link"); }
        if (e.Source is not null) { detail.Add(e.Source); }
        if (e.Fallback is not null) { detail.Add("route: " + e.Fallback); }
        if (e.Actor is not null) { detail.Add("by " + e.Actor); }
        if (e.Milliseconds is { } ms) { detail.Add(ms.ToString(CultureInfo.InvariantCulture) + " ms"); }
        if (e.Note is not null) { detail.Add(e.Note); }
        // Change and agent entries read "Changed" whatever their outcome. Other outcomes map to a
        // label and a chip tone; "failed" reads "Failed" for links and "No answer" otherwise, and
        // any unlisted outcome reads "Invalid".
        var (outcome, tone) = e.Kind is "change" or "agent"
            ? ("Changed", "")
            : e.Outcome switch
            {
                "ok" or "allowed" or "released" => (e.Outcome == "ok" ? "Answered" : e.Outcome == "allowed" ? "Allowed" : "Released", ""),
                "auto" => ("On its own", ""),
                "held" => ("Held back", "outline"),
                "declined" => ("Declined", "outline"),
                "closed" => ("No answer", "outline"),
                "limit" => ("Limit", "orange"),
                "refused" => ("Not paid", "outline"),
                "blocked" => ("Blocked", "ink"),
                "revoked" => ("Revoked", "outline"),
                "paused" => ("Paused", "orange"),
                "resumed" => ("Resumed", ""),
                "connected" => ("Connected", ""),
                "ignored" => ("Ignored", "outline"),
                "error" => ("Refused", "ink"),
                _ => (e.Outcome == "failed" ? (e.Kind == "link" ? "Failed" : "No answer") : "Invalid", "ink"),
            };
        // Only the local time of day, because the date comes from the headings that ActivityPage
        // inserts.
        var when = Ui.Text(e.At.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture), "muted");
        when.Width = 64;
        when.VerticalAlignment = VerticalAlignment.Top;
        var text = Ui.Column(2, Ui.Row(8, Ui.Text(subject, "strong"), Ui.Text(host, "muted", "mono")),
            Ui.Wrap(string.Join(" · ", detail), "muted", "small", "mono"));
        // Only successful calls show a cost. Other rows keep an empty cell, so the chips stay in
        // one column.
        var cost = Ui.Text(e.Kind == "call" && e.Outcome == "ok" ? Money.Show(e.CostValue) : "", "muted");
        cost.Margin = new Thickness(10, 0);
        cost.VerticalAlignment = VerticalAlignment.Top;
        var chip = Ui.Chip(outcome, tone);
        chip.VerticalAlignment = VerticalAlignment.Top;
        var grid = Ui.Columns("Auto,*,Auto,Auto", when, text, cost, chip);
        return new Border
        {
            Child = grid,
            Padding = new Thickness(0, 9),
            BorderBrush = Ui.Brush("WinRule"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    /// <summary>
    /// A whole number with invariant thousands separators: 400000 becomes "400,000".
    /// </summary>
    private static string N(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>A whole-number limit with the bounds the settings fields honour; the
    /// editor never offers a number the settings would clamp, so what the page shows
    /// is what will apply.</summary>
    private Control NumberLimit(string label, int value, int min, int max, int step,
        Action<int> set, string id, string? hint = null)
    {
        // Bounds and step come from the caller; the N0 format shows separators in the editor as
        // well.
        var editor = new NumericUpDown
        {
            Value = value, Minimum = min, Maximum = max, Increment = step, FormatString = "N0", Width = 150,
        };
        AutomationProperties.SetAutomationId(editor, id);
        AutomationProperties.SetName(editor, label);
        // Written at once, as in CountLimit; a cleared value writes nothing.
        editor.ValueChanged += (_, e) => { if (e.NewValue is { } v) { set((int)v); } };
        var content = Ui.Column(2, Ui.Columns("*,Auto", Ui.Text(label), editor));
        if (hint is not null) { content.Children.Add(Ui.Wrap(hint, "muted", "small")); }
        return content;
    }

    /// <summary>Every number of the text limits that the settings accept, editable in
    /// reach of every site — the whole-wallet one (null site) and the per-site ones.</summary>
    private Control TextLimitsCard(SiteRecord? site)
    {
        // Every text-limit edit goes through here: the store is updated first, then the engine is
        // told which origin changed, null for the wallet-wide limits.
        void Change(Action<WalletSettings> change)
        {
            _w.Store.Update(change);
            // The engine is told, so the new limits take effect.
            _w.Engine.LimitsChanged(site?.Origin);
        }
        var settings = _w.Store.Snapshot();
        // The limits in force, computed by TextLimits.ForSite from the wallet limits and the
        // site's record in the fresh snapshot, or with null for the wallet-wide card.
        var current = TextLimits.ForSite(settings.Limits, site is null ? null : settings.Site(site.Origin));
        // Prefix for the automation ids, which keeps the wallet-wide card apart from each site's
        // card.
        var block = site is null ? "Text" : "SiteText-" + Host(site);
        // Five editors. Each one writes the wallet field for a null site, or the site's own field
        // otherwise. Bounds: 1,000 to 400,000 characters in steps of 10,000; 16 to 32,000 tokens;
        // 5 to 600 seconds; 1 to 32 at once; 1 to 600 a minute.
        List<Control> controls =
        [
            NumberLimit("Text a call may send (characters)", current.InputChars, 1000, 400_000, 10_000,
                v => Change(s => { if (site is null) { s.Limits.TextInputChars = v; } else { s.Site(site.Origin).TextInputChars = v; } }),
                "LimitInput-" + block,
                "About 4 characters make a token. The wallet never takes more than " + N(400_000) + "."),
            NumberLimit("Longest answer (tokens)", current.AnswerTokens, 16, 32_000, 1000,
                v => Change(s => { if (site is null) { s.Limits.TextAnswerTokens = v; } else { s.Site(site.Origin).TextAnswerTokens = v; } }),
                "LimitAnswer-" + block,
                "The most a model may write for one question. Up to " + N(32_000) + "."),
            NumberLimit("Longest wait for one answer (seconds)", current.CallSeconds, 5, 600, 30,
                v => Change(s => { if (site is null) { s.Limits.TextCallSeconds = v; } else { s.Site(site.Origin).TextCallSeconds = v; } }),
                "LimitWait-" + block,
                "A model that is still starting may need a minute or two. Up to " + N(600) + "."),
            NumberLimit("Questions at once", current.ParallelCalls, 1, 32, 1,
                v => Change(s => { if (site is null) { s.Limits.ParallelCalls = v; } else { s.Site(site.Origin).ParallelCalls = v; } }),
                "LimitParallel-" + block,
                "A model on this PC answers one at a time; the others wait their turn. Up to " + N(32) + "."),
            NumberLimit("Questions a minute", current.CallsPerMinute, 1, 600, 10,
                v => Change(s => { if (site is null) { s.Limits.CallsPerMinute = v; } else { s.Site(site.Origin).CallsPerMinute = v; } }),
                "LimitRate-" + block),
        ];
        // The wallet-wide card ends here, with no recommendation and no reset button.
        if (site is null)
        {
            controls.Add(Ui.Wrap("These are the limits of every site. A site may ask for more in its request, and you decide when it asks; a site can also be given limits of its own in Limits.", "muted", "small"));
            return Ui.Box("card", Ui.Column(10, controls.ToArray()));
        }

        // The site's record from the fresh snapshot, or, failing that, the record the card was
        // drawn for.
        var stored = settings.Site(site.Origin) ?? site;
        // Asked holds the limits the site requested. TextLimits.Beyond compares them with the
        // current limits and returns null when there is nothing beyond them.
        if (stored.Asked is { } ask)
        {
            // What the site recommends beyond the limits it has now, one click away, never forced.
            var beyond = TextLimits.Beyond(current, new RequestedLimits(
                ask.InputChars, ask.AnswerTokens, ask.CallSeconds, ask.ParallelCalls, ask.CallsPerMinute));
            if (beyond is not null)
            {
                List<string> list = new();
                // One phrase per field that goes beyond, joined with commas, for example "text up
                // to 200,000 characters, 4 questions at once".
                if (beyond.InputChars is { } text) { list.Add("text up to " + N(text) + " characters"); }
                if (beyond.AnswerTokens is { } tokens) { list.Add("answers up to " + N(tokens) + " tokens"); }
                if (beyond.CallSeconds is { } seconds) { list.Add("waiting up to " + N(seconds) + " seconds"); }
                if (beyond.ParallelCalls is { } at) { list.Add(N(at) + " questions at once"); }
                if (beyond.CallsPerMinute is { } perMinute) { list.Add(N(perMinute) + " questions a minute"); }
                var apply = Ui.Button("Use these", "allow", "UseSiteLimits-" + Host(site),
                    // Only the fields the site sent; the others keep their value.
                    () =>
                    {
                        Change(s =>
                        {
                            var target = s.Site(site.Origin);
                            target.TextInputChars = beyond.InputChars ?? target.TextInputChars;
                            target.TextAnswerTokens = beyond.AnswerTokens ?? target.TextAnswerTokens;
                            target.TextCallSeconds = beyond.CallSeconds ?? target.TextCallSeconds;
                            target.ParallelCalls = beyond.ParallelCalls ?? target.ParallelCalls;
                            target.CallsPerMinute = beyond.CallsPerMinute ?? target.CallsPerMinute;
                        });
                        Render();
                    },
                    "small");
                var note = Ui.Wrap("The site recommends: " + string.Join(", ", list) + ".", "strong");
                AutomationProperties.SetAutomationId(note, "SiteRecommends-" + Host(site));
                controls.Add(Ui.Box("field", Ui.Column(6, note, apply)));
            }
        }
        // The reset clears all five of the site's own text fields, and it is offered only on
        // per-site cards.
        controls.Add(Ui.Button("Back to the defaults", "deny", "SiteTextLimitsReset-" + Host(site),
            () =>
            {
                Change(s =>
                {
                    // Cleared fields fall back to the limits every site has.
                    var target = s.Site(site.Origin);
                    target.TextInputChars = target.TextAnswerTokens = target.TextCallSeconds = target.ParallelCalls = target.CallsPerMinute = null;
                });
                Render();
            },
            "small"));
        return Ui.Box("card", Ui.Column(10, controls.ToArray()));
    }

    /// <summary>
    /// The host of the site's origin, or the whole origin when parsing yields no host.
    /// </summary>
    private static string Host(SiteRecord site)
    {
        Origins.TryParse(site.Origin, out var host, out _);
        return host.Length != 0 ? host : site.Origin;
    }

    /// <summary>Which models a site may be given when it connects, in their order, with a way
    /// to add, move and remove them and to let the site see their names. Null when the site
    /// asked for no particular models.</summary>
    private Control? SiteModelsBlock(SiteRecord site)
    {
        // The text models the site asked for. When it asked for none, the card gets no block at
        // all.
        var asked = site.ModelsFor("text.generate");
        if (asked is null || asked.SourceIds.Count == 0) { return null; }
        var host = Host(site);
        // The models that can be offered: every text source the registry lists, except built-in
        // ones that have no kind.
        var all = _w.Registry.ListSources("text.generate")
            .Where(s => !s.BuiltIn || s.Kind is not null).ToList();
        // A working copy. Move, Remove and Add each hand a changed list to the engine and redraw,
        // and the redraw rebuilds this list from the site record.
        var ids = new List<string>(asked.SourceIds);
        // Falls back to the raw id for a model the registry no longer lists.
        string Name(string id) => all.FirstOrDefault(s => s.Id == id)?.Name ?? id;

        // Swaps neighbours in the working copy; a move past either end writes nothing.
        void Move(int index, int by)
        {
            var to = index + by;
            if (to < 0 || to >= ids.Count) { return; }
            (ids[index], ids[to]) = (ids[to], ids[index]);
            _w.Engine.SetSiteModels(site.Origin, "text.generate", ids);
            Render();
        }
        var ordered = new StackPanel { Spacing = 5 };
        ordered.Children.Add(Ui.Text("Models this site is given", "label"));
        for (var i = 0; i < ids.Count; i++)
        {
            // Copied on each pass because a for loop's variable is shared by every closure.
            // Without the copy, every button would see the value the loop ended on.
            var index = i;
            var id = ids[i];
            // A model that is missing from the registry list is still shown, with a note in place
            // of its state.
            var state = all.FirstOrDefault(s => s.Id == id)?.StateText ?? "no longer in your models";
            var up = Ui.Button("↑", "deny", "SiteModelUp-" + host + "-" + SafeId(id), () => Move(index, -1), "square");
            var down = Ui.Button("↓", "deny", "SiteModelDown-" + host + "-" + SafeId(id), () => Move(index, 1), "square");
            var remove = Ui.Button("Remove", "deny", "SiteModelRemove-" + host + "-" + SafeId(id),
                () =>
                {
                    // Remove writes a list without this id and leaves the working copy as it was.
                    var keep = ids.Where(x => x != id).ToList();
                    _w.Engine.SetSiteModels(site.Origin, "text.generate", keep);
                    Render();
                }, "small");
            up.IsEnabled = index > 0;
            down.IsEnabled = index < ids.Count - 1;
            var row = Ui.Column(1, Ui.Wrap((index + 1).ToString(CultureInfo.InvariantCulture) + ".  " + Name(id), "strong"),
                Ui.Wrap(state, "muted", "small"));
            ordered.Children.Add(Ui.Columns("*,Auto,Auto,Auto", row, up, down, remove));
        }
        // Only models not already given. When every model is already given, the add row is left
        // out.
        var available = all.Where(s => !ids.Contains(s.Id)).ToList();
        if (available.Count > 0)
        {
            var combo = new AComboBox { MinWidth = 280 };
            foreach (var model in available)
            {
                combo.Items.Add(new ComboBoxItem { Content = model.Name, Tag = model.Id });
            }
            // The first remaining model is preselected, so Add works without a choice being made
            // first.
            combo.SelectedIndex = 0;
            AutomationProperties.SetAutomationId(combo, "SiteModelChoice-" + host);
            var add = Ui.Button("Add", "deny", "SiteModelAdd-" + host, () =>
            {
                // Nothing happens when the combo has no selection.
                if (combo.SelectedItem is not ComboBoxItem { Tag: string id }) { return; }
                ids.Add(id);
                _w.Engine.SetSiteModels(site.Origin, "text.generate", ids);
                Render();
            }, "small");
            ordered.Children.Add(Ui.Row(8, combo, add));
        }
        var names = new CheckBox
        {
            Content = "The site sees the names of its models",
            IsChecked = site.ShowModelNames,
        };
        AutomationProperties.SetAutomationId(names, "SiteShowNames-" + host);
        // Writes through the engine without a redraw.
        names.IsCheckedChanged += (_, _) => _w.Engine.SetShowModelNames(site.Origin, names.IsChecked == true);
        ordered.Children.Add(names);
        ordered.Children.Add(Ui.Wrap("The site reaches only these models, by a code of its own, and never the others. A change reaches it at once.", "muted", "small"));
        return Ui.Box("field", ordered);
    }


    /// <summary>Whether a text model is in the default set a site is given first; shown
    /// only for a model that does text.</summary>
    private Control? OfferRow(SourceSetting source)
    {
        // A source with no skills counts as a text source. One with skills but no text skill gets
        // no row.
        if (source.Skills.Count > 0 && !source.Skills.Contains("text.generate")) { return null; }
        var offer = new CheckBox
        {
            Content = "In my default set",
            IsChecked = source.Offer,
        };
        AutomationProperties.SetAutomationId(offer, "AddedSourceOffer-" + SafeId(source.Id));
        // Writes the Offer flag straight to the store, with no redraw.
        offer.IsCheckedChanged += (_, _) => _w.Store.Update(s => s.Source(source.Id).Offer = offer.IsChecked == true);
        var names = ModelNamesOf(source);
        // Shows "unknown" when no name can be derived.
        return Ui.Column(2,
            offer,
            Ui.Wrap("A site that asks for several models gets the ones in your default set first. Known as: "
                + (names.Length == 0 ? "unknown" : names) + ".", "muted", "small"));
    }

    /// <summary>The name a model is known by, in its canonical form.</summary>
    private static string ModelNamesOf(SourceSetting source)
    {
        // An explicit model id takes priority; otherwise the name is derived from the source's
        // kind.
        if (!string.IsNullOrWhiteSpace(source.ModelId)) { return ModelNames.Canon(source.ModelId); }
        // For this kind, the model field is canonicalised as it stands.
        if (source.Kind == "openrouter") { return ModelNames.Canon(source.Model); }
        if (source.Kind == "api")
        {
            var vendor = ApiServices.Find(source.Service)?.Vendor;
            var model = ModelNames.Canon(source.Model);
            // For an API source, the service's vendor is prefixed unless the model already
            // contains '/'. Vendor "acme" with model "m1" gives "acme/m1", and a model of
            // "acme/m1" is kept as it is.
            return vendor is not null && !model.Contains('/') ? vendor + "/" + model : model;
        }
        // Any other kind is treated as a local model name.
        return ModelNames.FromLocal(source.Model);
    }
}
