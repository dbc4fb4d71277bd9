/*
 * Builds four pages of the settings window: connecting an AI agent to the wallet's MCP bridge, an
 * index of help articles, a paged activity log, and the Everywhere page. Each page method takes an
 * empty StackPanel and appends its controls to it. The activity page keeps its page index and page
 * size in the fields _activityPage and _activitySize. The pager's buttons and size box change
 * those fields and then call _w.Ui.Refresh(), and ActivityPage clamps whatever index it finds. The
 * copyable commands embed the bridge path McpPath resolves, so they point at a bridge that exists
 * on disk whenever one is found.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;
using System.Collections.Generic;
using System.Linq;

namespace Calrizo.Wallet.Desktop;

internal sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Lays out the bridge path, then one read-only command box with a Copy button per tool from
    /// AgentSnippets, then a note on key entry, and ends with ManagingAgentsSection.
    /// </summary>
    private void ConnectAgentPage(StackPanel page)
    {
        Head(page, "My MCP",
            "Let your AI agent (Claude Code, Codex, opencode) manage this wallet: add models, " +
            "test them, put them in order. It talks to the wallet through " +
            AgentPipeServer.BridgeFileName + " over a per-user pipe. Start the wallet first; the " +
            "bridge never starts it and never holds your keys. This is not the same as giving your " +
            "agent to a site to answer its questions: that is My agents.");

        // Resolved once, so the displayed path and every command use the same location.
        var path = McpPath();
        page.Children.Add(Ui.Box("card", Ui.Column(7,
            Ui.Text("MCP server path", "label"),
            Ui.Wrap(path, "mono", "small"),
            Ui.Wrap("Copy one command into the tool you use. The first connection asks your " +
                "permission in the wallet.", "muted"))));

        foreach (var (label, snippet) in AgentSnippets(path))
        {
            // The OpenCode entry is multi-line JSON and gets a 130 minimum height; the one-line
            // commands get 42.
            var text = new TextBox { Text = snippet, IsReadOnly = true, AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap, MinHeight = label == "OpenCode" ? 130 : 42 };
            text.Classes.Add("mono");
            // Clears Handled on wheel events so they keep bubbling to ancestors instead of
            // stopping at the read-only box.
            text.PointerWheelChanged += (_, e) => e.Handled = false;
            // Spaces are stripped from the label, so "Claude Code" gives "AgentSnippet-ClaudeCode"
            // and the matching "AgentCopy-ClaudeCode".
            AutomationProperties.SetAutomationId(text, "AgentSnippet-" +
                label.Replace(" ", "", System.StringComparison.Ordinal));
            var copy = Ui.Button("Copy", "deny", "AgentCopy-" +
                label.Replace(" ", "", System.StringComparison.Ordinal),
                () => Copy(text.Text ?? ""), "small");
            page.Children.Add(Ui.Column(6, Ui.Text(label, "h2"),
                Ui.Columns("*,Auto", text, copy)));
        }

        page.Children.Add(Ui.Wrap("Use request_api_key_entry when an agent needs a provider key: the " +
            "visitor types it in the wallet, and the agent never receives it.", "muted", "small"));
        ManagingAgentsSection(page);
    }

    /// <summary>The same commands for the three tools, with this computer's real bridge path.</summary>
    internal static IReadOnlyList<(string Label, string Snippet)> AgentSnippets(string exe) =>
    [
        ("Claude Code", $"claude mcp add --transport stdio calrizo-wallet -- \"{exe}\""),
        ("Codex", $"codex mcp add calrizo-wallet -- \"{exe}\""),
        ("OpenCode", "{\n  \"mcp\": {\n    \"calrizo-wallet\": {\n      \"type\": \"local\",\n      \"command\": [\"" +
            exe.Replace("\\", "\\\\", System.StringComparison.Ordinal) + "\"],\n      \"enabled\": true\n    }\n  }\n}")
    ];

    /// <summary>
    /// Builds an ordered candidate list for the current OS and returns the first that exists. On
    /// macOS it tries the app's own folder, then the bundle under /Applications. On Linux it tries
    /// the install folder from LinuxInstall.Current first, then the app's folder. On any other OS
    /// it tries the app's folder, then CALRIZO/wallet-app under local application data.
    /// </summary>
    private static string McpPath()
    {
        var exe = AgentPipeServer.BridgeFileName;
        string[] candidates = System.OperatingSystem.IsMacOS()
            ?
            [
                System.IO.Path.Combine(System.AppContext.BaseDirectory, exe),
                System.IO.Path.Combine("/Applications", MacBundle.FolderName, "Contents", "MacOS", exe)
            ]
            : System.OperatingSystem.IsLinux()
                ?
                [
                    System.IO.Path.Combine(LinuxInstall.Current(WalletPaths.DataRoot), exe),
                    System.IO.Path.Combine(System.AppContext.BaseDirectory, exe)
                ]
                :
                [
                    System.IO.Path.Combine(System.AppContext.BaseDirectory, exe),
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "CALRIZO", "wallet-app", exe)
                ];
        // When no candidate exists, the first one is still returned, so the page always shows a
        // path.
        return candidates.FirstOrDefault(System.IO.File.Exists) ?? candidates[0];
    }

    /// <summary>
    /// Does nothing when the window has no top level or no clipboard; the SetTextAsync task is
    /// discarded, not awaited.
    /// </summary>
    private void Copy(string text)
    {
        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is not null) _ = clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Adds one card per help topic with its title, a one-line summary and a Read button that opens
    /// the topic.
    /// </summary>
    private void HelpPage(StackPanel page)
    {
        Head(page, "Help", "Short articles for people who are not developers. The same articles are available to your AI agent through the help tool.");
        foreach (var topic in Help.HelpCatalog.Topics)
        {
            var open = Ui.Button("Read", "deny", "HelpRead-" + topic, () => _w.Ui.OpenHelp(topic), "small");
            // The summary is the first non-empty line not starting with '#', with backticks
            // removed: "# Title\n\nUse `x` here" gives "Use x here"; with no such line it is
            // empty.
            var summary = (Help.HelpCatalog.Get(topic).Split('\n')
                .FirstOrDefault(line => line.Length > 0 && !line.StartsWith('#')) ?? "")
                .Replace("`", "", System.StringComparison.Ordinal);
            page.Children.Add(Ui.Box("card", Ui.Columns("*,Auto",
                Ui.Column(3, Ui.Text(Help.HelpCatalog.Title(topic), "h2"),
                           Ui.Wrap(summary, "muted", "small")),
                open)));
        }
    }

    private void ActivityPage(StackPanel page)
    {
        Head(page, "Activity", "Every request and call: when, which site, which source answered, the cost, and the fallback when one happened. The audio and the text are never stored.");

        // Fetches every entry, so the totals cover the whole history and not just the current
        // page.
        var all = _w.Activity.Recent(int.MaxValue);
        // Only calls with outcome "ok" count toward the call count, the summed cost and the
        // fallback count.
        var calls = all.Where(e => e.Kind == "call" && e.Outcome == "ok").ToList();
        // Added before the empty check, so an empty log still shows "0 calls · … (0 entries)".
        page.Children.Add(Ui.Text(
            $"{calls.Count} calls · {Money.Show(calls.Sum(e => e.CostValue))} · {calls.Count(e => e.Fallback != null)} with a fallback ({Entries(all.Count)})", "muted"));
        if (all.Count == 0)
        {
            page.Children.Add(Ui.Wrap("Nothing yet.", "muted"));
            return;
        }

        // Ceiling division: 45 entries at 20 per page gives (45 + 19) / 20 = 3 pages.
        var pages = (all.Count + _activitySize - 1) / _activitySize;
        // Keeps the index valid after the size changed or the history shrank; pages is at least 1
        // here because the log is not empty. Page index 5 with 3 pages becomes 2.
        _activityPage = System.Math.Clamp(_activityPage, 0, pages - 1);
        // Page index 2 at size 20 starts at entry 40, and Take leaves the last 5 of 45.
        var first = _activityPage * _activitySize;
        var shown = all.Skip(first).Take(_activitySize).ToList();
        page.Children.Add(ActivityPager(pages, first, shown.Count, all.Count, withSize: true, where: "Top"));

        // Grouped by day, so a long history reads as days and not one wall.
        var grouped = new StackPanel();
        grouped.Children.Add(Ui.Rule());
        // Starts as null so the first shown entry always gets a heading; a new heading appears
        // whenever the local date changes between rows.
        System.DateTime? day = null;
        foreach (var e in shown)
        {
            var at = e.At.ToLocalTime().Date;
            if (day != at) grouped.Children.Add(DayHeading(at));
            day = at;
            grouped.Children.Add(ActivityRow(e));
        }
        page.Children.Add(grouped);
        // The bottom pager repeats the controls without the size box, and only when there is more
        // than one page and more than 10 rows are shown.
        if (pages > 1 && shown.Count > 10) page.Children.Add(ActivityPager(pages, first, shown.Count, all.Count, false, "Bottom"));
    }

    /// <summary>
    /// Compares against the local date: today and the day before get names, and other days get
    /// weekday, day, month name and year in the invariant culture.
    /// </summary>
    private static Control DayHeading(System.DateTime day)
    {
        var today = System.DateTime.Now.Date;
        var name = day == today
            ? "Today"
            : day == today.AddDays(-1)
                ? "Yesterday"
                : day.ToString("dddd, d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return new Border { Child = Ui.Text(name, "strong", "small"),
            Padding = new Thickness(0, 12, 0, 6), BorderBrush = Ui.Brush("WinRule"), BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    /// <summary>
    /// 1 gives "1 entry"; 0 or 2 gives "0 entries" or "2 entries".
    /// </summary>
    private static string Entries(int n) =>
        $"{n.ToString(System.Globalization.CultureInfo.InvariantCulture)} {(n == 1 ? "entry" : "entries")}";

    /// <summary>
    /// Builds a bar with an optional page-size box on the left and
    /// first/previous/position/next/last controls on the right. The where suffix keeps the
    /// automation ids of the top and bottom bars distinct.
    /// </summary>
    private Control ActivityPager(int pages, int first, int count, int total, bool withSize, string where)
    {
        var bar = new DockPanel { LastChildFill = false };
        if (withSize)
        {
            var size = new ComboBox { MinWidth = 76 };
            AutomationProperties.SetAutomationId(size, "ActivityPageSize");
            AutomationProperties.SetName(size, "Entries per page");
            foreach (var sizeValue in PageSizes) size.Items.Add(new ComboBoxItem { Content = sizeValue.ToString(System.Globalization.CultureInfo.InvariantCulture), Tag = sizeValue });
            // A size that is not in PageSizes gives IndexOf −1, which Max turns into the first
            // option.
            size.SelectedIndex = System.Math.Max(0, System.Array.IndexOf(PageSizes, _activitySize));
            size.SelectionChanged += (_, _) =>
            {
                // Returns to the newest page, because the old index would now point at different
                // rows.
                _activitySize = (int)((size.SelectedItem as ComboBoxItem)!.Tag!);
                _activityPage = 0;
                _w.Ui.Refresh();
            };
            var showSize = Ui.Row(8, Ui.Text("Show", "muted"), size, Ui.Text("per page", "muted"));
            DockPanel.SetDock(showSize, Dock.Left);
            bar.Children.Add(showSize);
        }

        var newest = Ui.Button("« Newest", "deny", "ActivityNewest" + where, () => { _activityPage = 0; _w.Ui.Refresh(); }, "small");
        var newer = Ui.Button("‹ Newer", "deny", "ActivityNewer" + where, () => { _activityPage--; _w.Ui.Refresh(); }, "small");
        var older = Ui.Button("Older ›", "deny", "ActivityOlder" + where, () => { _activityPage++; _w.Ui.Refresh(); }, "small");
        var oldest = Ui.Button("Oldest »", "deny", "ActivityOldest" + where, () => { _activityPage = pages - 1; _w.Ui.Refresh(); }, "small");
        // The buttons are disabled at the ends, so the page index is only moved by these buttons
        // while it stays in range.
        newest.IsEnabled = newer.IsEnabled = _activityPage > 0;
        older.IsEnabled = oldest.IsEnabled = _activityPage < pages - 1;
        // With first 40, count 5, total 45 and page index 2, this reads "41–45 of 45 · page 3 of
        // 3".
        var place = Ui.Text($"{first + 1}–{first + count} of {total} · page {_activityPage + 1} of {pages}", "muted");
        AutomationProperties.SetAutomationId(place, "ActivityPlace" + where);
        place.Margin = new Thickness(6, 0);
        var arrows = Ui.Row(6, newest, newer, place, older, oldest);
        DockPanel.SetDock(arrows, Dock.Right);
        bar.Children.Add(arrows);
        return bar;
    }

    /// <summary>
    /// Renders one entry as time, description with host, a detail line, the cost and an outcome
    /// badge in four columns, with a rule underneath.
    /// </summary>
    private static Control ActivityRow(Activity.ActivityEntry e)
    {
        Origins.TryParse(e.Origin, out var host, out _);
        // Falls back to the raw origin when parsing yields no host.
        if (host.Length == 0) host = e.Origin;

        // For a call with ClipSeconds 2.5 and a language, this gives the skill's display name,
        // then " · 2.5 s", then " · " and the language.
        var description = e.Kind switch
        {
            "call" => Sources.Vocabulary.SkillName(e.Skill ?? "") + (e.ClipSeconds is { } s ? " · " + s.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s" : "")
                      + (e.Language is { } lang ? " · " + lang : ""),
            "change" or "agent" => e.Change ?? "Wallet settings changed",
            "release" => "Released the grant",
            "link" => e.Outcome switch { "connected" => "Connected to the site", "closed" => "Connection to the site closed", "error" => "The site refused the connection", _ => "Link from a page" },
            _ => "Request to use your AI"
        };

        // Only the present parts are kept and joined with " · ", so an entry with none of them
        // gets an empty detail line.
        var detail = new List<string>();
        if (e.Via == "link") detail.Add("via link");
        if (e.Source is not null) detail.Add(e.Source);
        if (e.Fallback is not null) detail.Add("route: " + e.Fallback);
        if (e.Actor is { } actor) detail.Add("by " + actor);
        if (e.Milliseconds is { } ms) detail.Add(ms.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms");
        if (e.Note is not null) detail.Add(e.Note);

        // Change and agent entries always show "Changed"; for the others the outcome picks the
        // label and chip style. An unlisted outcome shows "Failed" for a failed link, "No answer"
        // for any other failed entry, and "Invalid" otherwise, all with "ink".
        var (verb, brush) = e.Kind is "change" or "agent"
            ? ("Changed", "")
            : e.Outcome switch
            {
                "ok" => ("Answered", ""),
                "allowed" => ("Allowed", ""),
                "auto" => ("On its own", ""),
                "held" => ("Held back", "outline"),
                "released" => ("Released", ""),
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
                _ => (e.Outcome == "failed" ? (e.Kind == "link" ? "Failed" : "No answer") : "Invalid", "ink")
            };

        var headline = Ui.Row(8, Ui.Text(description, "strong"), Ui.Text(host, "muted", "mono"));
        var line = Ui.Wrap(string.Join(" · ", detail), "muted", "small", "mono");

        // Shows only the time of day, since the day headings above carry the date.
        var time = Ui.Text(e.At.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), "muted");
        time.Width = 64;
        time.VerticalAlignment = VerticalAlignment.Top;

        var text = Ui.Column(2, headline, line);

        // Cost appears only for successful calls, the same entries that the totals at the top add
        // up.
        var cost = Ui.Text(e.Kind == "call" && e.Outcome == "ok" ? Money.Show(e.CostValue) : "", "muted");
        cost.Margin = new Thickness(10, 0);
        cost.VerticalAlignment = VerticalAlignment.Top;

        var badge = Ui.Chip(verb, brush);
        badge.VerticalAlignment = VerticalAlignment.Top;

        var row = Ui.Columns("Auto,*,Auto,Auto", time, text, cost, badge);
        return new Border { Child = row, Padding = new Thickness(0, 9),
            BorderBrush = Ui.Brush("WinRule"), BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    /// <summary>
    /// Shows the dictation card, the check card and the money card for Everywhere, then links to
    /// the help article and the activity page.
    /// </summary>
    private void EverywherePage(StackPanel page)
    {
        Head(page, "Everywhere",
            "Your own models, in every program on this computer and not only on sites. Dictation types " +
            "what you say into the field you are in; the check reads the text you selected and asks your " +
            "model to do something with it. Both are off until you turn them on: they listen for a hotkey in " +
            "every program and send keystrokes to the program you are in.");

        // Settings come from a store snapshot; when _w.Everywhere is null the status falls back to
        // Off.
        var settings = _w.Store.Snapshot().Everywhere;
        var status = _w.Everywhere?.Status ?? Everywhere.EverywhereStatus.Off;

        page.Children.Add(Section("Dictation into any text field"));
        page.Children.Add(Ui.Box("card", DictationCard(settings, status.Dictation)));

        page.Children.Add(Section("Check the selected text"));
        page.Children.Add(Ui.Box("card", CheckCard(settings, status.Check)));

        page.Children.Add(Section("Models and money"));
        page.Children.Add(Ui.Box("card", EverywhereMoneyCard(settings)));

        page.Children.Add(Ui.Row(8,
            Ui.Button("Help: Everywhere", "deny", "EverywhereHelp", () => _w.Ui.OpenHelp("everywhere"), "small"),
            Ui.Button("Activity", "deny", "EverywhereActivity", () => Show("activity"), "small")));
    }
}
