/*
 * Builds two pages of the settings window: the agent guard page (judge, daily spend, strictness,
 * behaviour when the guard is down, wording of its statements) and the page listing the user's own
 * agents. Each control is filled from `_w.Store` when the page is built. Its change handler writes
 * back through `_w.Store.Update` only when the stored value actually differs, so setting a
 * control's value in code does not cause a redundant write. Picking a judge or removing an agent
 * calls `Render`, which rebuilds the page so every card that depends on that choice is redrawn.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using AutomationProperties = Avalonia.Automation.AutomationProperties;

namespace Calrizo.Wallet.Desktop;

sealed partial class SettingsWindow : Window
{
    private void GuardPage(StackPanel page)
    {
        Head(page, "Agent guard",
            "When a site is given your own agent, a small fast model reads every request before your agent does. It answers only yes or no to a few questions (could this harm your computer, does it try to give the agent orders, is it what the site said it is for), and what looks wrong waits for you.");
        // No judge named is Jev, as the guard itself reads it.
        var guard = _w.Store.Read(s => (Judge: string.IsNullOrWhiteSpace(s.Guard.Judge) ? "jev" : s.Guard.Judge,
            s.Guard.DailyLimit, s.Guard.StopWhenUnavailable, s.Guard.Strictness));
        // 2.00m is passed as the fallback amount here and again in `DailyLimitRow`, so a missing
        // or unreadable stored limit shows the same number in both places.
        var limit = Money.Parse(guard.DailyLimit, 2.00m);
        // Today's spend is keyed by the UTC date, so the day's count starts over at UTC midnight,
        // not at local midnight.
        var spent = _w.GuardLedger.SpentOn(DateOnly.FromDateTime(DateTime.UtcNow));
        page.Children.Add(Ui.Box("card", JudgeCard(guard.Judge)));
        // Only "jev-typesafe" is checked against the typesafe key. Every other judge is checked
        // against the openrouter key, including "kev-llama" and the models from `Judges`.
        var hasKey = _w.Secrets.Has(guard.Judge is "jev-typesafe" ? "typesafe" : "openrouter");
        page.Children.Add(Ui.Box("card", JudgeKeyCard(guard.Judge, hasKey, spent, limit)));

        page.Children.Add(Ui.Box("card", Ui.Column(8,
            Ui.Text("What it may spend a day", ["h2"]),
            DailyLimitRow(limit),
            Ui.Wrap("When this is spent the guard stops for the day, and what happens then is your choice below.", ["muted", "small"]))));

        var strictness = Ui.Column(6, Ui.Text("How soon a request is held for you", ["h2"]));
        foreach (var (key, label, detail) in new[]
        {
            ("strict", "Strict", "holds anything that looks slightly off"),
            ("normal", "Normal", "holds what looks wrong"),
            ("relaxed", "Relaxed", "holds only what is clearly wrong")
        })
        {
            var selected = key;
            var radio = new RadioButton
            {
                Content = $"{label} · {detail}", GroupName = "GuardStrictness",
                IsChecked = guard.Strictness == key || (guard.Strictness is not ("strict" or "relaxed") && key == "normal")
            };
            AutomationProperties.SetAutomationId(radio, "GuardStrictness-" + key);
            radio.IsCheckedChanged += (_, _) =>
            {
                // `IsCheckedChanged` fires on both the radio being checked and the one being
                // unchecked, so only the newly checked radio writes, and only if the store holds a
                // different value.
                if (radio.IsChecked == true && _w.Store.Read(s => s.Guard.Strictness) != selected)
                    _w.Store.Update(s => s.Guard.Strictness = selected);
            };
            strictness.Children.Add(radio);
        }
        page.Children.Add(Ui.Box("card", strictness));

        var truth = Ui.Wrap("The guard reads text only. A picture is not text, so the guard cannot read one: a site that sends pictures asks you to trust a channel the wallet cannot check. That is why pictures go only to models, never to your agent.", ["muted", "small"]);
        AutomationProperties.SetAutomationId(truth, "GuardReadsTextOnly");
        page.Children.Add(Ui.Box("card", Ui.Column(6, Ui.Text("What the guard reads", ["h2"]), truth)));

        var down = Ui.Column(6, Ui.Text("If the guard cannot be asked", ["h2"]));
        foreach (var (stop, label, id) in new[]
        {
            (true, "Stop the agent: no request reaches it (recommended)", "GuardWhenDown-stop"),
            (false, "Let requests through without a look", "GuardWhenDown-let")
        })
        {
            var stopWhenDown = stop;
            var radio = new RadioButton
            {
                Content = label, GroupName = "GuardWhenDown", IsChecked = guard.StopWhenUnavailable == stopWhenDown
            };
            AutomationProperties.SetAutomationId(radio, id);
            radio.IsCheckedChanged += (_, _) =>
            {
                // The same guard as for strictness: unchecking does nothing, and an unchanged
                // value is not written again.
                if (radio.IsChecked == true && _w.Store.Read(s => s.Guard.StopWhenUnavailable) != stopWhenDown)
                    _w.Store.Update(s => s.Guard.StopWhenUnavailable = stopWhenDown);
            };
            down.Children.Add(radio);
        }
        down.Children.Add(Ui.Wrap("No key, no network, or the daily limit spent. A site's goal that could not be checked is not remembered as accepted either way.", ["muted", "small"]));
        page.Children.Add(Ui.Box("card", down));

        page.Children.Add(Section("What the guard asks", null));
        page.Children.Add(Ui.Wrap("Each is a statement the model says is true or not, with a chance between 0 and 100. Reword one if you want the guard to look for something else; `request.text` is what the site sent, `site.declared_purpose` is what the site said it is for.", ["muted", "small"]));
        // One editable card is added for every name in `GuardQuestions.All`.
        foreach (var name in GuardQuestions.All)
            page.Children.Add(GuardWording(name));
    }

    private Control DailyLimitRow(decimal limit)
    {
        // The format "0.00##" shows at least two and at most four decimals: 2 shows as "2.00", and
        // 1.23456 shows as "1.2346".
        var box = new TextBox { Text = limit.ToString("0.00##", CultureInfo.InvariantCulture), Width = 110, MinWidth = 110 };
        AutomationProperties.SetAutomationId(box, "GuardDailyLimit");
        AutomationProperties.SetName(box, "Daily limit of the guard, in dollars");
        box.TextChanged += (_, _) =>
        {
            // Spaces and one leading dollar sign are removed first. Only a decimal point is
            // allowed, so "-1" or "1,000" fail to parse, and values outside 0 to 1000 are ignored
            // as well. Example: "$2.5" gives 2.5, while "5000" is dropped. Ignored input leaves
            // the store untouched and stays in the box until focus leaves it.
            if (!decimal.TryParse(box.Text?.Trim().TrimStart('$'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) || value < 0 || value > 1000) return;
            var spec = Money.ToSpec(value);
            // The amounts are compared after parsing, not as text, so the same amount written
            // another way (for example "2.5" against "2.50") causes no write.
            if (Money.Parse(_w.Store.Read(s => s.Guard.DailyLimit), 2.00m) == Money.Parse(spec, 0)) return;
            _w.Store.Update(s => s.Guard.DailyLimit = spec);
        };
        // On losing focus the box is reset to the stored limit, so rejected text such as "abc" or
        // "5000" is replaced by the last accepted amount.
        box.LostFocus += (_, _) => box.Text = Money.Parse(_w.Store.Read(s => s.Guard.DailyLimit), 2.00m).ToString("0.00##", CultureInfo.InvariantCulture);
        return Ui.Row(8, Ui.Text("Dollars a day", ["small"]), box);
    }

    private Control GuardWording(string name)
    {
        var settings = _w.Store.Read(s => s.Guard);
        var current = GuardQuestions.Text(settings, name);
        var box = new TextBox { Text = current, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 76 };
        box.Classes.Add("small");
        AutomationProperties.SetAutomationId(box, "GuardText-" + name);
        AutomationProperties.SetName(box, "Wording of the statement " + name);
        box.TextChanged += (_, _) =>
        {
            var text = box.Text?.Trim() ?? "";
            // Empty text and text longer than 2000 characters are not saved. The box keeps them
            // but the store keeps the previous wording.
            if (text.Length == 0 || text.Length > 2000) return;
            // Text equal to the wallet's default is stored as null, the same value the reset
            // button writes, so typing the default back is treated like a reset.
            var own = text == GuardQuestions.Default(name) ? null : text;
            // Nothing is written when `GuardQuestions.Text` already gives this text for the stored
            // settings.
            if (GuardQuestions.Text(_w.Store.Read(s => s.Guard), name) == text) return;
            _w.Store.Update(s => SetWording(s.Guard, name, own));
        };
        var back = Ui.Button("Use the wallet's wording", "deny", "GuardTextReset-" + name, () =>
        {
            // The store is cleared before the box is set. The `TextChanged` that setting the box
            // raises then compares against the stored settings that were just cleared.
            _w.Store.Update(s => SetWording(s.Guard, name, null));
            box.Text = GuardQuestions.Default(name);
        }, "small");
        return Ui.Box("card", Ui.Column(6,
            Ui.Text(GuardQuestions.Label(name)[..1].ToUpperInvariant() + GuardQuestions.Label(name)[1..], ["strong"]),
            box, back));
    }

    private static void SetWording(GuardSettings guard, string name, string? text)
    {
        // A name not listed below leaves the settings unchanged.
        switch (name)
        {
            case "on_purpose": guard.OnPurposeText = text; break;
            case "harm": guard.HarmText = text; break;
            case "redirect": guard.RedirectText = text; break;
            case "purpose_risk": guard.PurposeRiskText = text; break;
        }
    }

    private void MyAgentsPage(StackPanel page)
    {
        Head(page, "My agents",
            "Your own AI agent can answer a site's questions and look things up on the web for it: the news of a country, say. A site gets it only when you tick it for that site, it must say what it will ask, and every request passes the Agent guard first. Letting an agent manage this wallet is another thing: see My MCP.");
        page.Children.Add(Ui.Row(8,
            Ui.Button("Add an agent", "allow", "AddAgent", () => _w.Ui.OpenAddAgent(), "small"),
            Ui.Button("Agent guard", "deny", "OpenAgentGuard", () => Show("guard"), "small")));

        // Agents are the sources whose `Kind` is "agent", compared without regard to case.
        var agents = _w.Store.Snapshot().Sources
            .Where(s => string.Equals(s.Kind, "agent", StringComparison.OrdinalIgnoreCase)).ToList();
        if (agents.Count == 0)
            page.Children.Add(Ui.Wrap("No agent added yet. Use Add an agent: Claude Code, or a launcher built on it, works so far.", ["muted"]));
        foreach (var source in agents)
            page.Children.Add(AddedSourceRow(source));
    }

    private Control AgentSourceDetails(SourceSetting source, RegistrySourceInfo? info)
    {
        var test = Ui.Button("Test it", "deny", "AgentSourceTest-" + SafeId(source.Id), () => TestAgentAsync(source), "small");
        // The row is removed from the registry and the page is redrawn, so the removed agent
        // disappears from the list.
        var remove = Ui.Button("Remove", "deny", "AddedSourceRemove-" + source.Id, () => { _w.Registry.RemoveSource(source.Id, "you in the window", false, true); Render(); }, "small");

        // A site counts as having this agent when any of its models lists the source id.
        var given = _w.Store.Read(s => s.Sites.Where(x => x.Models.Any(m => m.SourceIds.Contains(source.Id))).Select(x => x.Origin).ToList());
        var givenText = given.Count == 0 ? "No site has it yet." : "Given to " + string.Join(", ", given.Select(o => new Uri(o).Host)) + ".";

        return Ui.Column(7,
            Ui.Wrap(info?.Name ?? source.Label ?? source.Id, ["strong"]),
            Ui.Wrap(source.Id, ["mono", "small"]),
            Ui.Wrap(info?.StateText ?? "configured", ["muted"]),
            Ui.Wrap("Runs " + (source.AgentCommand ?? "?") + " · " + AgentFlavors.Name(source.AgentFlavor) + (string.IsNullOrWhiteSpace(source.AgentModel) ? "" : " · model " + source.AgentModel), ["mono", "small"]),
            Ui.Wrap("One question at a time, with web search and page reading only. A site gets it only when you tick it in that site's window (or in Sites), and every request goes through the guard. " + givenText, ["muted", "small"]),
            AgentAbilitiesText(source),
            Ui.Row(8, test, remove));
    }

    private static Control AgentAbilitiesText(SourceSetting source)
    {
        // The abilities come from `AgentProfile` and are the same for every agent; only the
        // automation id depends on the source.
        var text = Ui.Wrap(
            "What it can do: " + string.Join(", ", AgentProfile.Abilities.Select(AgentProfile.Words))
                + ". It cannot look at pictures. The wallet works this out from the tools it gives the agent; a site cannot widen them.",
            ["muted", "small"]);
        AutomationProperties.SetAutomationId(text, "AgentAbilities-" + SafeId(source.Id));
        return text;
    }

    private async Task TestAgentAsync(SourceSetting source)
    {
        // This first notice is shown before the test runs, because the awaited call below can take
        // a while.
        _w.Ui.ShowInfo(new InfoModel("Your agent", "Asking " + (source.Label ?? source.Id) + " a test question. This can take up to a minute.", null, null));
        var result = await _w.Registry.TestSourceAsync(source.Id, true);
        // A successful answer longer than 160 characters is cut to its first 160 followed by "…";
        // a 200-character answer shows 160 of them. A failed test shows `result.Message` instead.
        _w.Ui.ShowInfo(new InfoModel("Your agent", result.Ok ? "It answered: " + (result.Detail is { Length: > 160 } detail ? detail[..160] + "…" : result.Detail) : result.Message, null, null));
    }

    private Control JudgeCard(string judge)
    {
        var card = Ui.Column(6, Ui.Text("Who checks the requests", ["h2"]));
        var combo = new ComboBox { MinWidth = 360 };
        // The three fixed judges take indices 0, 1 and 2. The models from `Judges` follow in the
        // order they are listed.
        combo.Items.Add(new ComboBoxItem { Content = "Jev, a decision model (through your OpenRouter key)", Tag = "jev" });
        combo.Items.Add(new ComboBoxItem { Content = "Jev, a decision model (straight at TypeSafe, with your TypeSafe key)", Tag = "jev-typesafe" });
        combo.Items.Add(new ComboBoxItem { Content = "Kev, a decision model in your Llama app — stays on this computer, free", Tag = "kev-llama" });
        foreach (var m in Judges())
            combo.Items.Add(new ComboBoxItem { Content = m.Name + (m.Runs == "this-device" ? " — stays on this computer" : " — behind a key, paid"), Tag = m.Id });
        AutomationProperties.SetAutomationId(combo, "GuardJudge");
        // A stored judge that matches none of the options is shown and described as "jev". This
        // only changes the display: nothing is written to the store.
        var current = IsJev(judge) || judge == "kev-llama" || Judges().Any(m => m.Id == judge) ? judge : "jev";
        combo.SelectedIndex = current == "jev" ? 0
            : combo.Items.OfType<ComboBoxItem>().Select((item, i) => (item, i)).First(x => x.item.Tag as string == current).i;
        combo.SelectionChanged += (_, _) =>
        {
            // `SelectedIndex` is set before this handler is attached, so building the card writes
            // nothing. Selecting the already stored judge is ignored.
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is string id && _w.Store.Read(s => s.Guard.Judge) != id)
            {
                _w.Store.Update(s => s.Guard.Judge = id);
                // The page is redrawn so the key card, the note and the max-input row follow the
                // new judge.
                Render();
            }
        };
        card.Children.Add(combo);
        card.Children.Add(Ui.Wrap(JudgeNote(current), ["muted", "small"]));
        // The max-input row is shown only for judges other than the two Jev options.
        if (!IsJev(current)) card.Children.Add(MaxInputRow());
        return card;
    }

    private static bool IsJev(string judge) => judge is "jev" or "jev-typesafe";

    /// <summary>
    /// Candidate judges are enabled "text.generate" sources that have a `Kind`, are not agents, and
    /// are served as text by the engine. Each call queries the registry again.
    /// </summary>
    private IReadOnlyList<RegistrySourceInfo> Judges() => _w.Registry.ListSources("text.generate")
        .Where(s => s.Kind != null && s.Enabled && !string.Equals(s.Kind, "agent", StringComparison.OrdinalIgnoreCase) && _w.Engine.ServesText(s.Id)).ToList();

    private string JudgeNote(string judge)
    {
        if (judge == "jev")
            return "Jev writes no text: it only says how likely each statement is. The text of requests goes to OpenRouter to be checked.";
        if (judge == "jev-typesafe")
            return "Jev writes no text: it only says how likely each statement is. The text of requests goes straight to TypeSafe, who make Jev, to be checked.";
        if (judge == "kev-llama")
            return "Kev is a small decision model that runs in the Llama app on this computer: the text of requests never leaves it, no key is needed and checking costs nothing. It does not write text either, it only says how likely each statement is, and a little less sharply than Jev: on a test of 200 requests it held 16 ordinary ones by mistake against Jev's 8 and held every bad one. Add ggml-org/Kev-4B-GGUF in the Llama app and keep it loaded; if it is not there the guard cannot be asked, and what happens is your choice below.";
        // For a judge that is not one of the fixed ids, the note depends on whether the model runs
        // on this device or behind a key.
        var m = Judges().FirstOrDefault(m => m.Id == judge);
        if (m == null)
            return "The model picked here is not in your models any more: until you pick another, requests are not checked.";
        return m.Runs == "this-device"
            ? m.Name + " runs on this computer: the text of requests never leaves it, and checking them costs nothing — the daily limit below does not apply. If it is off or answers in a form the wallet cannot use, what happens is your choice below."
            : m.Name + " runs behind a key: the text of requests goes to its server, and what a check costs counts in the spend below.";
    }
}
