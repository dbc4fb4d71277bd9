/*
 * Builds the wallet's settings window: a sidebar holding the brand, one tab per page, today's
 * spending meter and an update box, beside a scrolling area whose page is rebuilt from scratch
 * each time Render runs. Choosing a tab or calling Show sets _page and renders, and a half-second
 * timer re-renders after Invalidate marks the data dirty, or every 30 seconds while the sites page
 * is showing. Which fold-out cards are open and which pager page each list is on are kept in
 * fields, so they survive those rebuilds. A repaint of the same page keeps the scroll position.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Shapes = Avalonia.Controls.Shapes;

namespace Calrizo.Wallet.Desktop;

/// <summary>The window for managing everything: sites, sources, limits, and what ran.</summary>
internal sealed partial class SettingsWindow : Window
{
    private readonly WalletServices _w;
    private readonly ListBox _tabs;
    private readonly Dictionary<string, Shapes.Path> _tabGlyphs = new();
    private readonly ScrollViewer _content;
    private readonly TextBlock _todayText;
    private readonly ProgressBar _todayBar;
    private readonly DispatcherTimer _refresh;
    /// <summary>
    /// Id of the page on screen; Render switches on it, and Show and FillTabs fall back to "sites"
    /// when it is not a visible page.
    /// </summary>
    private string _page = "sites";
    /// <summary>
    /// The source id taken from a "limits:id" request in Show, or null when the whole limits page
    /// was asked for.
    /// </summary>
    private string? _limitsFirst;
    /// <summary>
    /// Set by Invalidate and cleared by the timer just before it renders, so several changes
    /// between ticks cost one repaint.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// When Render last ran; the timer compares it with now to redraw the sites page's "last seen"
    /// clocks after 30 seconds.
    /// </summary>
    private DateTimeOffset _rendered;
    /// <summary>
    /// Pager size for every list: 45 sites make three pages, the last holding 5.
    /// </summary>
    private const int RowsPerPage = 20;
    /// <summary>
    /// Keys of the fold-out cards shown open; FoldRow reads and changes them, and they outlive each
    /// rebuild of the page.
    /// </summary>
    private readonly HashSet<string> _openSites = new(StringComparer.Ordinal);
    private readonly HashSet<string> _openSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Zero-based pager positions; SitesPage clamps its own so a shrinking list never leaves it
    /// past the end.
    /// </summary>
    private int _sitesPage;
    private int _sourcesPage;
    private int _activityPage;

    // An outline microphone: the capsule and the stand.
    internal const string MicrophoneGlyph =
        "M12,3 A3,3 0 0 1 15,6 L15,12 A3,3 0 0 1 9,12 L9,6 A3,3 0 0 1 12,3 Z " +
        "M6,11 A6,6 0 0 0 18,11 M12,17 L12,21";

    private const string DictationExplained =
        "While dictation is on, the wallet watches for its hotkey in every program, and only when " +
        "you press it does it record from your microphone. It sends the recording to your own " +
        "speech model and types the words into the field you are in (by pasting them and then " +
        "putting your clipboard back), and it keeps neither the sound nor the words.";

    private const string CheckExplained =
        "While the check is on, the wallet watches for its hotkey in every program, and only when " +
        "you press it does it copy the text you selected. It asks your own text model to act on " +
        "that text and shows the answer next to your cursor, and it changes your selection only " +
        "if you press Replace selection. If none of your models answers, it may ask a free demo " +
        "service on the internet instead; such a service may keep the text, and you can switch " +
        "that off below.";

    // The features whose plain-words explanation is currently shown, one card per feature.
    private readonly HashSet<EverywhereFeature> _explaining = new();
    // Null until the scan of this computer has answered; LocalSection starts the scan while it is null.
    private List<RegistryRuntimeInfo>? _getStartedRuntimes;
    private bool _getStartedScanning;
    private int _getStartedScanNumber;
    private string? _getStartedNote;
    private string? _getStartedError;

    private OpenRouterAuth? _signIn;
    private bool _signedIn;
    // The free models the wallet offers at sign-in. Empty until OpenRouter has been asked.
    private IReadOnlyList<CatalogModel>? _freePicks;
    // The ids seeded from that list: a choice the user made by hand is never overwritten.
    private readonly HashSet<string> _freeTicked = new(StringComparer.Ordinal);
    // Which question is waiting for its Yes: "demo", to use a free service without sign-in.
    private string? _demoConfirm;
    private const string DownloadPage = "https://downloads.example/wallet";
    /// <summary>
    /// Placed at the foot of the sidebar beneath the spending meter.
    /// </summary>
    private readonly StackPanel _updateBox = new() { Spacing = 4 };
    private DateTime? _newestSince;
    private UpdateState? _lastState;

    /// <summary>
    /// A small button that opens ConnectByLinkWindow owned by this window, with a muted hint
    /// beneath it.
    /// </summary>
    private Control ConnectByLinkRow()
    {
        var button = Ui.Button("Connect a site by link…", "deny", "ConnectByLink", () =>
            new ConnectByLinkWindow(_w).Show(this), ["small"]);
        return Ui.Column(4, [ button,
            Ui.Wrap("A site open on your phone, or on a computer with no wallet, gives you a link. Paste it here.", ["muted", "small"]) ]);
    }

    public SettingsWindow(WalletServices services)
    {
        _w = services;
        Title = "Agent wallet";
        Width = 940;
        Height = 680;
        MinWidth = 720;
        MinHeight = 480;
        Background = Brushes.White;
        Icon = Ui.AppIcon;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var brand = Ui.Row(8,
            new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://Calrizo.Wallet/Assets/icon-192.png"))),
                Width = 22,
                Height = 22
            },
            Ui.Text("Agent wallet", "h2"));

        // Each item carries its page id in Tag; the SelectionChanged handler reads it.
        _tabs = new ListBox { SelectionMode = SelectionMode.Single };
        _tabs.Classes.Add("sidebar");
        AutomationProperties.SetAutomationId(_tabs, "SettingsTabs");
        // Filled before the SelectionChanged handler is attached, so the initial selection does
        // not render before _content and the meter exist.
        FillTabs();
        _tabs.SelectionChanged += (_, _) =>
        {
            // The page != _page test matters because Show itself sets SelectedIndex, which raises
            // this event; without it Show's page would render twice.
            if (_tabs.SelectedItem is ListBoxItem item && item.Tag is string page && page != _page)
            {
                _page = page;
                // Opening the activity starts it at its first page.
                if (page == "activity") _activityPage = 0;
                PaintTabs();
                Render();
                // Opening the sites page clears the engine's badge, as Show does too.
                if (page == "sites") _w.Engine.ClearBadge();
            }
        };
        // With no horizontal scrolling, ResizePageToViewport sets the page width so text wraps
        // instead of running off the right edge.
        _content = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _content.HorizontalContentAlignment = HorizontalAlignment.Left;
        // A page is no wider than the window: text wraps at the right edge.
        _content.SizeChanged += (_, _) => ResizePageToViewport();

        // Wraps after "of" when a long amount would not fit the sidebar.
        _todayText = new TextBlock { FontFamily = Ui.SignFace, FontWeight = FontWeight.Bold, FontSize = 17, TextWrapping = TextWrapping.Wrap };
        // The bar shows a fraction from 0 to 1; Render clamps spending over the limit to a full
        // bar.
        _todayBar = new ProgressBar { Minimum = 0, Maximum = 1 };
        _todayBar.Classes.Add("meter");
        var account = Ui.Column(4,
            Ui.Text("Wallet today", "muted", "small"), _todayText, _todayBar);

        var side = Ui.Column(8,
            Ui.Rule(2, 6),
            account,
            Ui.Rule(2, 6),
            _updateBox);
        side.Margin = new Thickness(16, 12, 16, 16);

        // Brand above the tabs, so the list below it is the whole page menu; the account and the
        // updater stay underneath.
        var menu = new DockPanel { Background = Ui.Brush("Field") };
        brand.Margin = new Thickness(16, 16, 16, 10);
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(side, Dock.Bottom);
        menu.Children.Add(brand);
        menu.Children.Add(side);
        menu.Children.Add(_tabs);
        var sideBorder = new Border
        {
            Child = menu,
            BorderBrush = Ui.Brush("WinRule"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Width = 210
        };

        // The sidebar column sizes to its fixed 210 width and the page takes the rest.
        Content = Ui.Columns("Auto,*", sideBorder, _content);

        _refresh = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) =>
        {
            // The site "last seen" clocks make the list worth redrawing whenever the page is the one showing.
            if (!_dirty && (_page != "sites" || DateTimeOffset.UtcNow - _rendered <= TimeSpan.FromSeconds(30))) return;
            // Do not tear a field out from under someone writing it.
            if (FocusManager?.GetFocusedElement() is TextBox t && !t.IsReadOnly
                && t.GetVisualAncestors().Contains(_content)) return;
            _dirty = false;
            Render();
        });
        _refresh.Start();
        // Stops the timer with the window so it no longer renders into a closed window.
        Closed += (_, _) => _refresh.Stop();

        // Called before Show, which makes the first Render.
        WatchUpdates();
        Show("sites");
    }

    /// <summary>
    /// Marks the current tab by colouring its glyph with the "Sign" brush and the rest with "Ink2".
    /// </summary>
    private void PaintTabs()
    {
        foreach (var (page, glyph) in _tabGlyphs)
            glyph.Stroke = Ui.Brush(page == _page ? "Sign" : "Ink2");
    }

    // "everywhere" is only listed on Windows.
    internal static IReadOnlyList<(string Id, string Label, string Icon)> VisiblePages()
    {
        return Pages.Where(p => p.Id != "everywhere" || OperatingSystem.IsWindows()).ToList();
    }

    // The sidebar carries one tab per interior page.
    private void FillTabs()
    {
        // If the current page is no longer listed, fall back to "sites" so the selection below
        // always finds a match.
        var pages = VisiblePages();
        if (!pages.Any(p => p.Id == _page)) _page = "sites";
        _tabGlyphs.Clear();
        _tabs.Items.Clear();
        _tabs.SelectedIndex = -1;
        foreach (var (id, label, icon) in pages)
        {
            var glyph = Ui.Glyph(icon, Ui.Brush("Ink2"), 16);
            // Keeps the glyph's Path so PaintTabs can recolour it; the casts assume Ui.Glyph
            // returns a Viewbox around a Canvas whose first child is that Path, and throw
            // otherwise.
            _tabGlyphs[id] = (Shapes.Path)((Canvas)((Viewbox)glyph).Child!).Children[0];
            var item = new ListBoxItem
            {
                Content = Ui.Row(10, glyph, Ui.Text(label)),
                Tag = id
            };
            AutomationProperties.SetAutomationId(item, "Tab-" + id);
            AutomationProperties.SetName(item, label);
            _tabs.Items.Add(item);
        }

        // FirstOrDefault would give index 0 on no match, but the check above guarantees _page is
        // among pages.
        _tabs.SelectedIndex = pages
            .Select((p, i) => (p.Id, i)).FirstOrDefault(x => x.Id == _page).i;
        PaintTabs();
    }

    /// <summary>Re-render from saved state; for when something else changes the data on screen.</summary>
    public void Invalidate() => _dirty = true;

    /// <summary>
    /// Example: "limits:abc" sets _limitsFirst to "abc" and opens "limits". A null or unknown id
    /// keeps the current page; a page that is not visible, such as "everywhere" off Windows, opens
    /// "sites".
    /// </summary>
    public void Show(string page)
    {
        // The old "agents" page now opens Connect.
        if (page == "agents") page = "connect";
        // "limits:id" names the source to start on; the bare word opens the whole page.
        _limitsFirst = page?.StartsWith("limits:", StringComparison.Ordinal) == true
            ? page["limits:".Length..] : null;
        if (_limitsFirst is not null) page = "limits";
        var wanted = Pages.Any(p => p.Id == page) ? page! : _page;
        if (!VisiblePages().Any(p => p.Id == wanted)) wanted = "sites";
        _page = wanted;
        // Setting the index raises SelectionChanged, but _page already equals the tab's id, so the
        // handler does nothing and Render below runs only once.
        _tabs.SelectedIndex = VisiblePages()
            .Select((p, i) => (p.Id, i)).FirstOrDefault(x => x.Id == _page).i;
        PaintTabs();
        Render();
        if (_page == "sites") _w.Engine.ClearBadge();
    }

    private void Render()
    {
        // The offset is kept across a repaint of the same page: a background refresh should not
        // throw away where the person had scrolled.
        var spentToday = _w.Activity.Today(DateTimeOffset.UtcNow).Item1;
        var limit = Money.Parse(_w.Store.Read(s => s.Limits.WalletPerDay), 1.00m);
        _todayText.Text = Money.Show(spentToday) + " of " + Money.Show(limit);
        // A zero limit shows an empty bar instead of dividing by zero; spending 1.50 of a 1.00
        // limit gives 1.5, clamped to a full bar.
        _todayBar.Value = limit == 0 ? 0 : (double)Math.Min(1m, spentToday / limit);
        _rendered = DateTimeOffset.UtcNow;

        // Read before the content is replaced, since the new page starts scrolled to the top.
        var scroll = _content.Offset;
        var page = new StackPanel { Spacing = 14, Margin = new Thickness(28, 22, 28, 28) };

        // Any id not listed here, including "activity", falls through to the activity page.
        switch (_page)
        {
            case "sites": SitesPage(page); break;
            case "sources": SourcesPage(page); break;
            case "everywhere": EverywherePage(page); break;
            case "myagents": MyAgentsPage(page); break;
            case "guard": GuardPage(page); break;
            case "skills": SkillsPage(page); break;
            case "limits": LimitsPage(page); break;
            case "connect": ConnectAgentPage(page); break;
            case "help": HelpPage(page); break;
            default: ActivityPage(page); break;
        }

        // The Tag holds the id of the page currently shown, so this must be compared before it is
        // overwritten below.
        var samePage = _content.Tag as string == _page;
        page.HorizontalAlignment = HorizontalAlignment.Left;
        _content.Content = page;
        _content.Tag = _page;
        ResizePageToViewport();
        if (samePage)
        {
            // Layout is forced so the new page has its size before the old offset is restored; the
            // post at Loaded priority sets it again after later layout passes that could clamp it.
            UpdateLayout();
            _content.Offset = scroll;
            Dispatcher.UIThread.Post(() => _content.Offset = scroll, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Pin the page to the room the viewport has, so that nothing inside it can be wider.
    /// </summary>
    private void ResizePageToViewport()
    {
        // Example: a 700-wide viewport and the page's 28-pixel side margins give a width of 644.
        // Before the first layout the width is 0 and nothing is set.
        if (_content.Content is not Control page) return;
        if (_content.Bounds.Width > 0)
            page.Width = Math.Max(0, _content.Bounds.Width - page.Margin.Left - page.Margin.Right);
    }

    private static void Head(StackPanel page, string title, string sub)
    {
        page.Children.Add(Ui.Column(2,
            Ui.Text(title, "h1"),
            Ui.Wrap(sub, "muted")));
    }

    /// <summary>
    /// A second-level heading, with an optional control put in an Auto column to its right.
    /// </summary>
    private static Control Section(string title, Control? right = null)
    {
        var heading = Ui.Text(title, "h2");
        if (right is not null)
            return Ui.Columns("*,Auto", heading, right);
        return heading;
    }

    // A card whose details fold open under its first row; which rows are open is kept in `open`.
    private Control FoldRow(Control left, Control? right, HashSet<string> open, string key,
        string expandId, string what, Func<Control> details)
    {
        var box = new StackPanel { Spacing = 10 };
        Control? shown = null;
        Button? arrow = null;
        // Declared first and assigned here because the local Toggle and Paint both refer to arrow.
        arrow = Ui.Button("▾", "deny", expandId, Toggle, ["square"]);
        if (right is not null)
            right.Margin = new Thickness(10, 0, 10, 0);
        box.Children.Add(right is null
            ? Ui.Columns("*,Auto", left, arrow)
            : Ui.Columns("*,Auto,Auto", left, right, arrow));
        if (open.Contains(key))
        {
            shown = details();
            box.Children.Add(shown);
        }
        Paint();
        return Ui.Box("card", box);

        void Toggle()
        {
            if (open.Remove(key))
            {
                if (shown is not null) box.Children.Remove(shown);
                shown = null;
            }
            else
            {
                open.Add(key);
                shown = details();
                box.Children.Add(shown);
            }
            Paint();
        }

        void Paint()
        {
            if (arrow is null) return;
            var isOpen = open.Contains(key);
            arrow.Content = isOpen ? "▴" : "▾";
            AutomationProperties.SetName(arrow, (isOpen ? "Hide " : "Show ") + what);
        }
    }

    /// <summary>
    /// Returns null for a single page. Example: total 45, page 2, pages 3 gives first 40 and count
    /// 5, labelled "41–45 of 45 · page 3 of 3", with Next disabled.
    /// </summary>
    private Control? RowsPager(int total, int page, int pages, Action<int> go, string where)
    {
        if (pages <= 1) return null;
        var first = page * RowsPerPage;
        var count = Math.Min(RowsPerPage, total - first);
        var previous = Ui.Button("‹ Previous", "deny", "RowsPrevious" + where, () => go(page - 1), ["small"]);
        var next = Ui.Button("Next ›", "deny", "RowsNext" + where, () => go(page + 1), ["small"]);
        previous.IsEnabled = page > 0;
        next.IsEnabled = page < pages - 1;
        var inv = CultureInfo.InvariantCulture;
        var label = Ui.Text((first + 1).ToString(inv) + "–" + (first + count).ToString(inv) + " of " +
            total.ToString(inv) + " · page " + (page + 1).ToString(inv) + " of " + pages.ToString(inv), "muted");
        label.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Row(10, previous, label, next);
    }

    private void ScrollToTop()
    {
        // Posted at Background priority, below Loaded, so it runs after Render's own posted
        // restore of the old offset, which the pager's Render triggers because the page is
        // unchanged.
        Dispatcher.UIThread.Post(() => _content.Offset = new Vector(_content.Offset.X, 0),
            DispatcherPriority.Background);
    }

    private void SitesPage(StackPanel page)
    {
        Head(page, "Sites", "Every site that asked, and your answer. A site gets the same " +
            "answer, “AI unavailable”, whether you declined, blocked it or have no wallet.");
        // A wallet with no path to a model gives every asking site the same answer; so the page
        // says so and puts the way into plain words first.
        if (!GetStarted.HasTextModel(_w.Store.Snapshot()))
            page.Children.Add(GetStartedCard(sites: true));
        page.Children.Add(ConnectByLinkRow());
        // Most recently seen first; sites never seen sort as MinValue and land last.
        var sites = _w.Store.Snapshot().Sites
            .OrderByDescending(s => _w.Engine.LastSeen(s) ?? DateTimeOffset.MinValue)
            .ToList();
        if (sites.Count == 0)
            page.Children.Add(Ui.Wrap(
                    "No site has asked yet. A site may ask only after you click something on it, and the wallet asks you before it answers.",
                    "muted"));
        else
        {
            // Ceiling division, so 21 sites make 2 pages; this branch always has at least one
            // page, so the clamp range is valid.
            var pages = (sites.Count + RowsPerPage - 1) / RowsPerPage;
            _sitesPage = Math.Clamp(_sitesPage, 0, pages - 1);
            foreach (var site in sites.Skip(_sitesPage * RowsPerPage).Take(RowsPerPage))
                page.Children.Add(SiteRow(site));
            if (RowsPager(sites.Count, _sitesPage, pages, p => { _sitesPage = p; Render(); ScrollToTop(); }, "Sites") is { } pager)
                page.Children.Add(pager);
        }
        page.Children.Add(Ui.Rule(10, 4));
        page.Children.Add(PauseSetting());
    }

    private Control PauseSetting()
    {
        // The stored hours decide which choice is selected when the control is built.
        var hours = _w.Store.Read(s => s.Limits.PauseUnusedAfterHours);
        var choice = new ComboBox { MinWidth = 110 };
        AutomationProperties.SetAutomationId(choice, "PauseUnusedAfter");
        AutomationProperties.SetName(choice, "Pause a site after it goes unused for");
        foreach (var (value, label) in PauseChoices)
            choice.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        // A value set by a settings file rather than this control: show it rather than snap back.
        if (Array.FindIndex(PauseChoices, c => c.Hours == hours) < 0)
            choice.Items.Add(new ComboBoxItem { Content = WalletEngine.Hours(hours), Tag = hours });
        // Every item's Tag is an int, from PauseChoices or the extra item above, so the cast holds
        // and a match always exists.
        choice.SelectedIndex = choice.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (int)i.Tag! == hours);
        choice.SelectionChanged += (_, _) =>
        {
            if (choice.SelectedItem is not ComboBoxItem i || i.Tag is not int h) return;
            // Choosing the value already stored writes nothing and skips the repaint; otherwise
            // the page is rebuilt to reflect the new setting.
            if (h == _w.Store.Read(s => s.Limits.PauseUnusedAfterHours)) return;
            _w.Store.Update(s => s.Limits.PauseUnusedAfterHours = h);
            Render();
        };

        return Ui.Column(4,
            Ui.Row(8, Ui.Text("Pause a site after it goes unused for", "strong"), choice),
            Ui.Wrap("A paused site keeps what you allowed, but nothing runs for it on its own: its " +
                "open sessions end, it does not reconnect by itself, and its next request, after " +
                "your click, asks you to resume.", "muted", "small"));
    }
}
