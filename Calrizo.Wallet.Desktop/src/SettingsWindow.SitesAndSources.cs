/*
 * Builds the Sites and My models parts of the settings window from engine, store and source state.
 * Each site becomes a foldable row with an activity dot and a state chip. Opening it gives a
 * details panel of limits, switches and actions. Every action button calls the engine and then
 * Render(), so the whole page is rebuilt from fresh state rather than patched in place.
 * MissingRequiredSkill is static and takes settings and sources as arguments, so it needs no
 * window state. The models page shows added sources in pages of RowsPerPage, with the OpenRouter
 * speech row last, followed by two switches that write straight to the settings store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Desktop;

internal sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Colour and wording come from two separate switches over the same age, so their buckets
    /// differ. For example, 2 minutes ago gives a green "active now" dot with "last used 2 min
    /// ago". 30 hours ago gives a grey "inactive" dot with "last used yesterday", because TotalDays
    /// is 1.25, which is below 2.
    /// </summary>
    private static Control ActivityDot(DateTimeOffset? last, out string when)
    {
        // A null timestamp stays a null age instead of becoming a TimeSpan, so both switches can
        // treat "never" separately. A timestamp later than Now gives a negative age, which lands
        // in "active now" and "used just now".
        var ago = last == null ? (TimeSpan?)null : DateTimeOffset.Now - last.Value;
        // The `{ }` pattern does not match null, so a site never seen falls through to the grey
        // "inactive" case.
        var (color, state) = ago switch
        {
            { } a when a <= TimeSpan.FromMinutes(3) => ("#2e9d57", "active now"),
            { } a when a <= TimeSpan.FromDays(1) => ("#e0a100", "active today"),
            _ => ("#b5bac4", "inactive"),
        };
        // Arms are tried in order, and counts are truncated, not rounded. For example, 90 minutes
        // fails `< 60` on TotalMinutes, then matches TotalHours 1.5 and shows "last used 1 h ago".
        // 50 hours is TotalDays 2.08, which shows "last used 2 days ago".
        when = ago switch
        {
            null => "never used",
            { TotalMinutes: < 1 } => "used just now",
            { TotalMinutes: < 60 } a => $"last used {((int)a.TotalMinutes).ToString(CultureInfo.InvariantCulture)} min ago",
            { TotalHours: < 24 } a => $"last used {((int)a.TotalHours).ToString(CultureInfo.InvariantCulture)} h ago",
            { TotalDays: < 2 } => "last used yesterday",
            TimeSpan a => $"last used {((int)a.TotalDays).ToString(CultureInfo.InvariantCulture)} days ago",
        };
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 11,
            Height = 11,
            Fill = new SolidColorBrush(Color.Parse(color)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The tooltip carries both state and age, while screen readers get only the short state as
        // the dot's name.
        ToolTip.SetTip(dot, $"{state} · {when}");
        AutomationProperties.SetName(dot, state);
        return dot;
    }

    private Control SiteRow(SiteRecord site)
    {
        // The parse result is not checked. An empty host falls back to the raw origin, so the
        // label and the automation IDs still get text.
        Origins.TryParse(site.Origin, out var host, out _);
        if (host.Length == 0)
            host = site.Origin;
        // A non-null value is a sentence describing the pause; it is spliced into the status line
        // below.
        var paused = _w.Engine.PausedNow(site);
        // Only allowed sites are checked for an unservable skill, against a fresh settings
        // snapshot and every registered source.
        var missing = site.Status == SiteStatus.Allowed
            ? MissingRequiredSkill(site, _w.Store.Snapshot(), _w.Sources.All, _w.Sources.Text)
            : null;
        // A pause wins over the plain Allowed arm because the guarded arm comes first. The second
        // value is the chip's style level, and an empty string means the default style.
        var (state, level, line) = site.Status switch
        {
            SiteStatus.Allowed when paused != null => ("Paused", "orange",
                $"{paused}. It keeps what you allowed. Press Resume, or its next request, after your click, asks you to resume."),
            SiteStatus.Allowed => ("Allowed", "", site.AutoDecide
                ? "Allowed. Next time the wallet decides on its own, within these limits."
                : "Allowed within your limits. Each new visit asks again after your click."),
            SiteStatus.Declined => ("Declined", "outline", "You declined last time. It may ask again after your next click."),
            SiteStatus.Blocked => ("Blocked", "ink", "Blocked: its requests never show a notice, and it hears only “AI unavailable”."),
            _ => ("Not allowed yet", "outline", "Not allowed yet. Its next request, after your click, shows the short notice."),
        };
        // This replaces the status line, including the pause sentence, but the chip still reads
        // Allowed or Paused.
        if (missing != null)
            line = "Allowed, but nothing on this computer can serve " + Vocabulary.SkillName(missing) + ".";
        var dot = ActivityDot(_w.Engine.LastSeen(site), out var when);
        AutomationProperties.SetAutomationId(dot, "SiteActivity-" + host);
        var nameLabel = Ui.Text(host, "host");
        nameLabel.FontSize = 16;
        nameLabel.VerticalAlignment = VerticalAlignment.Center;
        Control left = Ui.Row(9, dot, nameLabel, Ui.Text(when, "muted", "small"));
        Control stateChip = Ui.Chip(state, level);
        // Only a paused allowed site gets a clickable chip. Clicking it resumes the site and
        // re-renders the page, so the chip turns back into a plain Allowed badge.
        if (site.Status == SiteStatus.Allowed && paused != null)
        {
            var chipButton = new Button
            {
                Content = stateChip,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            chipButton.Classes.Add("badge");
            ToolTip.SetTip(chipButton, "Click to resume");
            AutomationProperties.SetAutomationId(chipButton, "SitePausedBadge-" + host);
            AutomationProperties.SetName(chipButton, "Paused. Click to resume");
            chipButton.Click += (_, _) =>
            {
                _w.Engine.Resume(site.Origin);
                Render();
            };
            stateChip = chipButton;
        }
        // The open state is tracked in _openSites keyed by origin, so a row that was expanded
        // stays expanded across Render(). The details are passed as a factory rather than built
        // here.
        return FoldRow(left, stateChip, _openSites, site.Origin,
            "SiteExpand-" + host, host, () => SiteDetails(site, host, paused, line));
    }

    private Control SiteDetails(SiteRecord site, string host, string? paused, string line)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Ui.Wrap(line, "muted"));
        // The site's own summary is shown inside quotes, so it reads as the site's words and not
        // the wallet's.
        if (!string.IsNullOrEmpty(site.Summary))
            panel.Children.Add(Ui.Box("field", Ui.Wrap("“" + site.Summary + "”")));

        // Skills, limits, connection state and both switches appear only for allowed sites. Other
        // statuses show just the status line, the held-back count and the block actions.
        if (site.Status == SiteStatus.Allowed)
        {
            foreach (var skill in site.Skills)
                panel.Children.Add(Ui.Row(8,
                    Ui.Text(Vocabulary.SkillName(skill), "strong"),
                    Ui.Text(skill, "mono")));
            var openSessions = _w.Engine.ActiveSessions(site.Origin);
            // The budget is parsed from the stored text, with 0.20m passed to Money.Parse. The
            // session count is pluralised by hand: 0 adds nothing, 1 gives "1 open session", and 3
            // gives "3 open sessions".
            panel.Children.Add(Ui.Wrap($"Up to {Money.Show(Money.Parse(site.Budget, 0.20m))} per session · "
                + $"paid fallback: {(site.PaidAllowed ? "allowed without asking" : "asks first")}"
                + (openSessions > 0 ? $" · {openSessions.ToString(CultureInfo.InvariantCulture)} open session{(openSessions == 1 ? "" : "s")}" : ""), "muted"));
            // The line appears if the site is either directly connected or paired. Its first half
            // reflects the connection and its second half is added only when a pairing exists.
            if (_w.Direct.IsConnected(site.Origin) || _w.Pairings.Get(site.Origin) != null)
                panel.Children.Add(Ui.Wrap(
                    (_w.Direct.IsConnected(site.Origin)
                        ? "Connected without the extension (the wallet's own connection to the site)"
                        : "Not connected now")
                    + (_w.Pairings.Get(site.Origin) != null
                        ? " · paired: the wallet reconnects on its own while “decide on my own” is on"
                        : ""), "muted"));
            var modelsBlock = SiteModelsBlock(site);
            if (modelsBlock != null)
                panel.Children.Add(modelsBlock);
            var auto = new CheckBox
            {
                Content = "Next time, decide on my own within these limits",
                IsChecked = site.AutoDecide,
            };
            AutomationProperties.SetAutomationId(auto, "SiteAuto-" + host);
            // The engine is updated at once without a Render(), so the status line keeps its old
            // wording until the next rebuild.
            auto.IsCheckedChanged += (_, _) => _w.Engine.SetAutoDecide(site.Origin, auto.IsChecked == true);
            panel.Children.Add(auto);
            var trust = new CheckBox
            {
                Content = "Trust this site fully: do not check its requests to my agents",
                IsChecked = site.TrustAgentRequests,
            };
            AutomationProperties.SetAutomationId(trust, "SiteTrust-" + host);
            // Like the auto-decide switch, this writes straight to the engine on every toggle,
            // with no confirmation.
            trust.IsCheckedChanged += (_, _) =>
                _w.Engine.SetTrustAgentRequests(site.Origin, trust.IsChecked == true);
            panel.Children.Add(trust);
            panel.Children.Add(Ui.Wrap(
                "The guard reads what a site sends to your own agents (My agents). With this on, it lets everything from this site through without asking.",
                "muted", "small"));
        }
        // Held-back requests are counted for any status, so even a blocked or declined site can
        // show this line.
        if (site.QuietRequests > 0)
            panel.Children.Add(Ui.Wrap(
                $"{site.QuietRequests.ToString(CultureInfo.InvariantCulture)} request{(site.QuietRequests == 1 ? "" : "s")} without a click held back: no notice, only a dot on the wallet's icon.", "muted"));

        // Pause/Resume and Revoke exist only for allowed sites, while Block or Unblock is offered
        // for every status.
        var actions = Ui.Row(8);
        if (site.Status == SiteStatus.Allowed)
        {
            actions.Children.Add(paused == null
                ? Ui.Button("Pause", "deny", "SitePause-" + host, () =>
                {
                    _w.Engine.Pause(site.Origin);
                    Render();
                }, "small")
                : Ui.Button("Resume", "allow", "SiteResume-" + host, () =>
                {
                    _w.Engine.Resume(site.Origin);
                    Render();
                }, "small"));
            actions.Children.Add(Ui.Button("Revoke", "deny", "SiteRevoke-" + host,
                () =>
                {
                    _w.Engine.Revoke(site.Origin, "revoked in the settings");
                    Render();
                }, "small"));
        }
        actions.Children.Add(site.Status == SiteStatus.Blocked
            ? Ui.Button("Unblock", "deny", "SiteUnblock-" + host, () =>
            {
                // Block with false lifts the block; the same engine call serves both buttons.
                _w.Engine.Block(site.Origin, false);
                Render();
            }, "small")
            : Ui.Button("Block", "deny", "SiteBlock-" + host, () =>
            {
                _w.Engine.Block(site.Origin, true);
                Render();
            }, "small"));
        panel.Children.Add(actions);
        // This note about how a block looks to the site appears only after a block is in place.
        if (site.Status == SiteStatus.Blocked)
            panel.Children.Add(Ui.Wrap("To the site, a block looks exactly like a decline or a missing wallet.",
                "muted", "small"));
        return panel;
    }

    // The first skill an allowed site needs that nothing on this computer can serve
    // right now, else null.
    internal static string? MissingRequiredSkill(
        SiteRecord site,
        WalletSettings settings,
        IEnumerable<ISpeechSource> speechSources,
        IEnumerable<ITextSource> textSources)
    {
        // The check walks every skill against every language the site asked for and returns at the
        // first skill and language pair that cannot be served.
        foreach (var skill in site.Skills)
            foreach (var language in site.Languages.Count == 0 ? new string[1] : site.Languages.Cast<string>())
            {
                // The primary language is used only to pick a chain; the router below still gets
                // the language as the site sent it.
                var exact = Vocabulary.PrimaryLanguage(language);
                // The chain is chosen in order: an exact skill and language match, then any chain
                // for the skill, then a bare chain built on the spot, so routing is always
                // attempted.
                var chain = settings.Chains.FirstOrDefault(c => c.Skill == skill && c.Language == exact)
                    ?? settings.Chains.FirstOrDefault(c => c.Skill == skill)
                    ?? new SkillChain { Skill = skill, Language = exact };
                // A source with no entry in the settings counts as enabled.
                bool Enabled(string id) =>
                    settings.Sources.FirstOrDefault(s => s.Id == id)?.Enabled ?? true;
                // Text and speech are servable when the router's plan has a first candidate.
                // Images are servable only through the site's own model list, where some listed
                // source must be enabled, present among the text sources, an IImageSource and
                // Ready. Any other skill name evaluates false and is returned as missing. For
                // example, if text plans fine but speech has no candidate, "audio.transcribe" is
                // returned.
                var servable = skill == "text.generate"
                    ? Router.PlanText(chain, textSources, Enabled, language).First
                        != null
                    : skill == "audio.transcribe"
                        ? Router.Plan(chain, speechSources, Enabled, language).First
                            != null
                    : skill == "image.generate"
                        && (site.ModelsFor(skill)?.SourceIds ?? new List<string>()).Any(id =>
                            Enabled(id)
                            && textSources.FirstOrDefault(s => s.Id == id) is IImageSource { State: SourceState.Ready });
                if (!servable) return skill;
            }
        return null;
    }

    private void SourcesPage(StackPanel page)
    {
        Head(page, "My models", "The programs that run your models, and your keys. The site never learns which one answered, and a key goes only to its own provider. "
            + Secrets.SecretProtectors.StorageSentence
            + " Add a model that runs on this PC (or on a home server), or one behind your own key: a short wizard tests it before it changes your route. Your own AI agents are on My agents.");
        page.Children.Add(GetStartedCard(sites: false));

        page.Children.Add(Ui.Button("Add a model", "allow", "AddModel", () => { _w.Ui.OpenAddModel(); }, "small"));

        // One snapshot is taken and shared by every row and switch on this page, so they all
        // reflect the same moment.
        var settings = _w.Store.Snapshot();
        // Added sources are those with a Kind, minus agents (compared case-insensitively), because
        // agents live on the My agents page.
        var serverAdded = settings.Sources
            .Where(s => s.Kind != null
                && !string.Equals(s.Kind, "agent", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (serverAdded.Count == 0)
            page.Children.Add(Ui.Wrap("No added models yet. Use Add a model to pick one in a program that runs on this PC, or one behind your own API key.", "muted"));

        // Rows are kept as factories, so only the rows on the current page are ever built.
        var rows = new List<Func<Control>>();
        foreach (var setting in serverAdded)
        {
            var one = setting;
            rows.Add(() => AddedSourceRow(one));
        }
        // The OpenRouter speech row is appended after the added sources, so it always sits on the
        // last page and the list is never empty.
        rows.Add(() => SpeechSourceRow(
            _w.Sources.OpenRouter,
            settings,
            () => Ui.Wrap("ElevenLabs Scribe v2 through OpenRouter, with your own key. "
                + Secrets.SecretProtectors.StorageSentence
                + " Never shown, never logged.", "muted"),
            KeyExtras));

        // Ceiling division: 7 rows with RowsPerPage 5 gives 2 pages. There is always at least one
        // row, so pages - 1 is never negative and the clamp bounds stay valid.
        var pages = (rows.Count + RowsPerPage - 1) / RowsPerPage;
        // The clamp keeps a saved page index valid after rows disappear. For example, index 3 with
        // only 2 pages becomes 1.
        _sourcesPage = Math.Clamp(_sourcesPage, 0, pages - 1);
        // On page 1 with RowsPerPage 5, this skips five rows and builds rows 6 and 7.
        foreach (var row in rows.Skip(_sourcesPage * RowsPerPage).Take(RowsPerPage))
            page.Children.Add(row());
        var pager = RowsPager(
            rows.Count,
            _sourcesPage,
            pages,
            to =>
            {
                _sourcesPage = to;
                Render();
                ScrollToTop();
            },
            "Sources");
        // RowsPager can return null, and in that case no pager is added.
        if (pager != null)
            page.Children.Add(pager);

        page.Children.Add(Ui.Rule());

        // This second filter keeps every source with a Kind and no secret reference, agents
        // included, to decide which start-up hints to show.
        var installed = settings.Sources
            .Where(s => s.Kind != null && s.SecretRef == null).ToList();
        if (installed.Count == 0)
        {
            page.Children.Add(Ui.Box("card", Ui.Column(4,
                Ui.Wrap("The wallet holds no model of its own. A model runs in a program on this PC, and the wallet only hands it the request: the Llama app (the easiest start), LM Studio, Ollama, or any OpenAI-compatible server.", "muted"),
                Ui.Wrap("For speech to text, run a speech model in that program (Qwen3-ASR in Llama works well) and add it with Add a model, skill Speech to text.", "muted", "small"),
                Ui.Button("Get Llama", "deny", "SettingsGetLlama", OpenLlamaPage, "small"))));
        }
        else if (!installed.Any(s => s.Skills.Contains("audio.transcribe")))
            page.Children.Add(Ui.Wrap("There is no speech model yet: run one in your program (Qwen3-ASR in Llama works well) and add it with Add a model, skill Speech to text.", "muted", "small"));

        var warmUp = new CheckBox
        {
            Content = "Check the models when a site connects",
            IsChecked = settings.WarmUpOnConnect,
        };
        AutomationProperties.SetAutomationId(warmUp, "WarmUpOnConnect");
        // The store is updated on each toggle with no re-render, since nothing else on the page
        // depends on this value.
        warmUp.IsCheckedChanged += (_, _) => _w.Store.Update(s => s.WarmUpOnConnect = warmUp.IsChecked == true);
        page.Children.Add(Ui.Box("card", Ui.Column(4,
            warmUp,
            Ui.Wrap("When a site connects, each model it will use does its simplest job once: speech to text transcribes 3 seconds of audio, text writes one short answer. The connection waits for that (a link up to about 100 seconds), so the site's first real request does not meet a model that is still starting. Turn it off to skip this: the first request may then be slow.", "muted", "small"))));

        var neverStart = new CheckBox
        {
            Content = "Never start a model for me",
            IsChecked = settings.NeverStartModels,
        };
        AutomationProperties.SetAutomationId(neverStart, "NeverStartModels");
        // Same pattern as the warm-up switch: the store is written directly through Update.
        neverStart.IsCheckedChanged += (_, _) => _w.Store.Update(s => s.NeverStartModels = neverStart.IsChecked == true);
        page.Children.Add(Ui.Box("card", Ui.Column(4,
            neverStart,
            Ui.Wrap("You start your models yourself (in the Llama app, LM Studio or Ollama). The wallet then makes no model do a warm-up job, and sends nothing to a model that is not in memory, so no program starts one because of a site: a site's question goes to the next model that is running, or the site hears that AI is unavailable. It works with programs that say what is in memory: the Llama app, LM Studio and Ollama. For another server the wallet cannot tell, and it does not hold the model back.", "muted", "small"))));
    }

    // A model line: the enabled switch, the name, and the state.
    private static Control ModelLine(CheckBox enabled, string name, string state)
    {
        // The caller's checkbox is adjusted in place and placed into this line, not copied.
        enabled.VerticalAlignment = VerticalAlignment.Center;
        var nameLabel = Ui.Text(name, "strong");
        nameLabel.VerticalAlignment = VerticalAlignment.Center;
        nameLabel.Margin = new Thickness(6, 0, 0, 0);
        // Wraps, never clips.
        nameLabel.TextWrapping = TextWrapping.Wrap;
        var stateLabel = Ui.Text(state, "muted", "small");
        // Trims with "…" if a long state meets the width.
        stateLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        stateLabel.VerticalAlignment = VerticalAlignment.Center;
        // The 14-unit left margin keeps the state visibly apart from the name it follows.
        stateLabel.Margin = new Thickness(14, 0, 0, 0);
        // The switch keeps its own width; the name and the state share the rest of
        // the line, tight after the name.
        var line = new DockPanel();
        // Left-docked children stack in the order they are added, and the last child, the state,
        // is left undocked so it fills whatever width remains, under DockPanel's default
        // last-child fill.
        DockPanel.SetDock(enabled, Dock.Left);
        DockPanel.SetDock(nameLabel, Dock.Left);
        line.Children.Add(enabled);
        line.Children.Add(nameLabel);
        line.Children.Add(stateLabel);
        return line;
    }
}
