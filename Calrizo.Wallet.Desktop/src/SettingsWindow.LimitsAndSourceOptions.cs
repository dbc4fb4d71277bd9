/*
 * Builds several parts of the settings window: the guard's input-size box, the card for the chosen
 * judge and its key, the text limits for every site or for one site, a site's own model picks, and
 * the per-source rows for the default set, capabilities and thinking. Every edit goes to
 * `_w.Store.Update`. The key buttons call `Render()` so the window is rebuilt from the new state.
 * The free-text number boxes parse and clamp on each keystroke, and on losing focus they rewrite
 * their text from the store, so the box ends up showing the value that was actually kept.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Calrizo.Wallet.Core;
using Calrizo.Wallet.Desktop;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Desktop;

internal sealed partial class SettingsWindow : Window
{
    private Control MaxInputRow()
    {
        // The box starts from the stored value, written with the invariant culture so it parses
        // back with the same rules.
        var box = new TextBox { Text = _w.Store.Read(s => s.Guard.MaxInputChars).ToString(CultureInfo.InvariantCulture), Width = 110, MinWidth = 110 };

        AutomationProperties.SetAutomationId(box, "GuardMaxInputChars");
        AutomationProperties.SetName(box, "The longest input one call to the judge sees, in characters");

        box.TextChanged += (_, _) =>
        {
            // Trimmed text is parsed with thousands separators allowed, so "1,500" gives 1500;
            // text that does not parse, such as an empty box, leaves the store untouched.
            if (!int.TryParse(box.Text?.Trim(), NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value)) return;
            // Clamping happens on every keystroke, so typing "5000" stores 500 after "5", "50" and
            // "500" (all below the minimum) and 5000 only after the last digit.
            value = Math.Clamp(value, 500, 100_000);

            // A keystroke that leaves the clamped value unchanged writes nothing to the store.
            if (_w.Store.Read(s => s.Guard.MaxInputChars) == value) return;
            _w.Store.Update(s => s.Guard.MaxInputChars = value);
        };

        // On leaving the box its text is replaced by the stored value, so "50" turns into "500"
        // and unparsable text reverts.
        box.LostFocus += (_, _) =>
            box.Text = _w.Store.Read(s => s.Guard.MaxInputChars).ToString(CultureInfo.InvariantCulture);

        return Ui.Row(8, Ui.Text("A request longer than this many characters is checked in pieces:", "small"), box);
    }

    /// <summary>
    /// Picks one of four cards by judge id: TypeSafe-hosted Jev, OpenRouter Jev, Kev in the Llama
    /// app, or any other id, which is looked up among the judge models; the first child of every
    /// card is its heading.
    /// </summary>
    private Control JudgeKeyCard(string judge, bool hasKey, decimal spent, decimal limit)
    {
        StackPanel card;

        if (judge == "jev-typesafe")
                {
                    card = Ui.Column(8,
                        Ui.Text(hasKey
                            ? "Ready: it uses your TypeSafe key"
                            : "It needs your TypeSafe key", "h2"),
                        Ui.Wrap($"The guard is Jev, asked at TypeSafe's own service (api.typesafe.ai), behind your own TypeSafe key (kept only on this PC; get one in the console at typesafe.ai). A request costs a few thousandths of a cent, and its text goes to TypeSafe to be checked. Spent today: {Money.Show(spent)} of {Money.Show(limit)}.", "muted", "small"));
                }
        else if (judge == "jev")
        {
            var keyReady = hasKey
                ? "Ready: it uses your OpenRouter key"
                : "It needs your OpenRouter key";

            card = Ui.Column(8,
                Ui.Text(keyReady, "h2"),
                Ui.Wrap($"The guard is Jev, a decision model that runs at OpenRouter, behind your own key (the same key as for Scribe v2, kept only on this PC). A request costs a few thousandths of a cent, and its text goes to OpenRouter to be checked. Spent today: {Money.Show(spent)} of {Money.Show(limit)}.", "muted", "small"));
        }
        else if (judge == "kev-llama")
        {
            card = Ui.Column(8,
                Ui.Text("No key needed: Kev runs in your Llama app", "h2"),
                Ui.Wrap($"{JudgeNote(judge)} Spent today on checking: {Money.Show(spent)}.", "muted", "small"));
        }
        else
        {
            // An id not found in `Judges()` gives a null `picked`, and the heading then asks the
            // user to pick a model instead of saying it is ready.
            var picked = Judges().FirstOrDefault(m => m.Id == judge);
            var pickedName = picked?.Name ?? "the model you picked";
            var question = picked is null
                ? "Pick a model in the list above"
                : $"Ready: {pickedName} checks the requests";

            card = Ui.Column(8,
                Ui.Text(question, "h2"),
                Ui.Wrap($"{JudgeNote(judge)} Spent today on checking: {Money.Show(spent)}.", "muted", "small"));
        }

        // Tags the heading, which every branch puts first, so the key state can be found by its
        // automation id.
        card.Children[0].SetValue(AutomationProperties.AutomationIdProperty, "GuardKeyState");

        // OpenRouter Jev gets the key entry only while no key is present, whereas TypeSafe Jev
        // always gets its own block, which also offers to replace or remove a key.
        if (judge == "jev" && !hasKey)
            card.Children.Add(KeyExtras());

        if (judge == "jev-typesafe")
            card.Children.Add(TypeSafeKeyExtras(hasKey));

        return card;
    }

    private Control TypeSafeKeyExtras(bool has)
    {
        // The key is masked while typed.
        var box = new TextBox { PasswordChar = '•', Watermark = "apikey_…", MinWidth = 300 };
        AutomationProperties.SetAutomationId(box, "TypeSafeKeyInput");

        var save = Ui.Button(has ? "Replace the key" : "Add the key", "deny", "TypeSafeKeySave", () =>
        {
            // A blank box is ignored, so pressing the button cannot store an empty key.
            if (string.IsNullOrWhiteSpace(box.Text)) return;
            _w.Secrets.Set("typesafe", box.Text);
            // The box is emptied once the key is saved, and the rebuild turns the heading to
            // "Ready".
            box.Text = "";
            Render();
        }, "small");

        var column = new StackPanel { Spacing = 8 };
        column.Children.Add(Ui.Row(8, box, save));

        // Removal is offered only when a key is already stored.
        if (has)
            column.Children.Add(Ui.Button("Remove the key", "deny", "TypeSafeKeyRemove", () =>
            {
                _w.Secrets.Remove("typesafe");
                Render();
            }, "small"));

        return column;
    }

    /// <summary>
    /// Groups thousands in the invariant culture: 400000 becomes "400,000".
    /// </summary>
    private static string Number(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A number limit, with an optional hint below it.
    /// </summary>
    private Control NumberLimit(
        string label,
        int value,
        int min,
        int max,
        int step,
        Action<int> set,
        string id,
        string? hint = null)
    {
        // The spinner's own minimum and maximum keep the value in range, and `step` sets how far
        // one click moves it.
        var box = new NumericUpDown
        {
            Value = value,
            Minimum = min,
            Maximum = max,
            Increment = step,
            FormatString = "N0",
            Width = 150
        };

        AutomationProperties.SetAutomationId(box, id);
        AutomationProperties.SetName(box, label);

        box.ValueChanged += (_, e) =>
        {
            // `NewValue` is null when the spinner is cleared, and then nothing is set; otherwise
            // the decimal is cast to int before it goes to the caller's setter.
            if (e.NewValue is { } v) set((int)v);
        };

        var column = Ui.Column(2, Ui.Columns("*,Auto", Ui.Text(label), box));
        if (hint is not null) column.Children.Add(Ui.Wrap(hint, "muted", "small"));

        return column;
    }
    
    /// <summary>
    /// The text a site may send or get back, and the two turns at the model.
    /// </summary>
    private Control TextLimitsCard(SiteRecord? site)
    {
        // One snapshot feeds every row, so all five limits and the site's request are read from
        // the same state.
        var snap = _w.Store.Snapshot();
        // The shown values are the limits in force: those of the site's stored record when a site
        // is given, worked out with the global limits, or the global limits alone for null.
        var shown = TextLimits.For(site is null ? null : snap.Site(site.Origin), snap.Limits);
        // The scope keeps automation ids unique: "Text" for the global card, "SiteText-" plus the
        // host for each site.
        var scope = site is null ? "Text" : "SiteText-" + Host(site);

        var rows = new List<Control>
        {
            NumberLimit(
                "Text a call may send (characters)",
                shown.InputChars,
                1000,
                400_000,
                10000,
                v => EditLimits(site, b => b.InputChars = v),
                "LimitInput-" + scope,
                $"About 4 characters make a token. The wallet never takes more than {Number(400_000)}."),

            NumberLimit(
                "Longest answer (tokens)",
                shown.AnswerTokens,
                16,
                32_000,
                1000,
                v => EditLimits(site, b => b.AnswerTokens = v),
                "LimitAnswer-" + scope,
                $"The most a model may write for one question. Up to {Number(32_000)}."),

            NumberLimit(
                "Longest wait for one answer (seconds)",
                shown.CallSeconds,
                5,
                600,
                30,
                v => EditLimits(site, b => b.CallSeconds = v),
                "LimitWait-" + scope,
                $"A model that is still starting may need a minute or two. Up to {Number(600)}."),

            NumberLimit(
                "Questions at once",
                shown.ParallelCalls,
                1,
                32,
                1,
                v => EditLimits(site, b => b.ParallelCalls = v),
                "LimitParallel-" + scope,
                $"A model on this PC answers one at a time; the others wait their turn. Up to {Number(32)}."),

            NumberLimit(
                "Questions a minute",
                shown.CallsPerMinute,
                1,
                600,
                10,
                v => EditLimits(site, b => b.CallsPerMinute = v),
                "LimitRate-" + scope)
        };

        // The global card ends with a note and offers neither a site request nor a reset.
        if (site is null)
        {
            rows.Add(Ui.Wrap(
                "These are the limits of every site. A site may ask for more in its request, and you decide when it asks; a site can also be given limits of its own in Limits.",
                "muted", "small"));

            return Ui.Box("card", Ui.Column(10, rows.ToArray()));
        }

        // The stored record is preferred over the one passed in, which may be older; the passed
        // record is the fallback.
        var record = snap.Site(site.Origin) ?? site;
        var request = record.Asked;

        if (request is not null)
        {
            // `Beyond` compares what the site asked for with the limits in force; a null result
            // means nothing to recommend.
            var beyond = Beyond(shown, new RequestedLimits(
                request.InputChars,
                request.AnswerTokens,
                request.CallSeconds,
                request.ParallelCalls,
                request.CallsPerMinute));

            if (beyond is not null)
            {
                // Each non-null field of `beyond` becomes one phrase; for example, asking 8000
                // answer tokens gives "answers up to 8,000 tokens".
                var bits = new List<string>();
                if (beyond.InputChars is { } wantedInput) bits.Add("text up to " + Number(wantedInput) + " characters");
                if (beyond.AnswerTokens is { } wantedAnswer) bits.Add("answers up to " + Number(wantedAnswer) + " tokens");
                if (beyond.CallSeconds is { } wantedSeconds) bits.Add("waiting up to " + Number(wantedSeconds) + " seconds");
                if (beyond.ParallelCalls is { } wantedAtOnce) bits.Add(Number(wantedAtOnce) + " questions at once");
                if (beyond.CallsPerMinute is { } wantedRate) bits.Add(Number(wantedRate) + " questions a minute");

                // The button applies only the values in `beyond` to this site's limits through
                // `Take`.
                var use = Ui.Button("Use these", "allow", "UseSiteLimits-" + Host(site),
                    () => EditLimits(site, b => Take(b, beyond)), "small");

                var recommended = Ui.Wrap("The site recommends: " + string.Join(", ", bits) + ".", "strong");
                AutomationProperties.SetAutomationId(recommended, "SiteRecommends-" + Host(site));
                rows.Add(Ui.Box("field", Ui.Column(6, recommended, use)));
            }
        }

        // The reset clears this site's own limits through `Clear`.
        rows.Add(Ui.Button(
            "Back to the defaults",
            "deny",
            "SiteTextLimitsReset-" + Host(site),
            () => EditLimits(site, b => Clear(b)),
            "small"));

        return Ui.Box("card", Ui.Column(10, rows.ToArray()));
    }

    private static string Host(SiteRecord site)
    {
        // The parse result is ignored; when the parsed host is empty, the raw origin string is
        // used instead.
        Origins.TryParse(site.Origin, out var host, out _);
        return host.Length > 0 ? host : site.Origin;
    }

    /// <summary>
    /// The models a site was given of its own, or null when it has none.
    /// </summary>
    private Control? SiteModelsBlock(SiteRecord site)
    {
        var host = Host(site);

        // User-added sources are offered here, plus built-ins that have a Kind; each list gets
        // only those that serve its skill.
        var offered = _w.Registry.ListSources()
            .Where(s => !s.BuiltIn || s.Kind is not null)
            .ToList();

        var panel = new StackPanel { Spacing = 5 };
        var shown = false;

        // Adds one titled list for a skill and marks that something was shown; the list offers the
        // sources the engine says serve that skill, and a change stores the site's pick for it.
        void Section(string skill, IReadOnlyList<string> picked)
        {
            var section = new StackPanel { Spacing = 5 };

            section.Children.Add(Ui.Text(
                (skill == "image.generate" ? "Images" : "Text answers") + ", for this site:",
                "h2"));

            section.Children.Add(SiteModelGroup(offered.Where(s => skill == "image.generate"
                ? _w.Engine.ServesPictures(s.Id) : _w.Engine.ServesText(s.Id)).ToList(), picked, chosen =>
                _w.Engine.SetSiteModels(site.Origin, skill, chosen)));

            panel.Children.Add(section);
            shown = true;
        }

        // Only skills for which the site already holds at least one source id get a list, so a
        // site with none returns null below.
        foreach (var skill in new[] { "text.generate", "image.generate" })
        {
            var models = site.ModelsFor(skill);
            if (models?.SourceIds is { Count: > 0 })
                Section(skill, models.SourceIds.ToList());
        }

        if (!shown) return null;

        var names = new CheckBox { Content = "The site sees the names of its models", IsChecked = site.ShowModelNames };
        AutomationProperties.SetAutomationId(names, "SiteShowNames-" + host);
        // The checkbox state is written straight into the stored record of this site.
        names.IsCheckedChanged += (_, _) => _w.Store.Update(s => s.Site(site.Origin)!.ShowModelNames = names.IsChecked == true);

        panel.Children.Add(names);

        panel.Children.Add(Ui.Wrap(
            "The site reaches only these models, by a code of its own, and never the others. A change reaches it at once.",
            "muted", "small"));

        return Ui.Box("field", panel);
    }

    private Control? OfferRow(SourceSetting source)
    {
        // Sources that list skills but not text generation get no row; a source with an empty
        // skill list still does.
        if (source.Skills.Count > 0 && !source.Skills.Contains("text.generate")) return null;

        var offer = new CheckBox { Content = "In my default set", IsChecked = source.Offer };
        AutomationProperties.SetAutomationId(offer, "AddedSourceOffer-" + SafeId(source.Id));

        offer.IsCheckedChanged += (_, _) => _w.Store.Update(s =>
            s.Source(source.Id).Offer = offer.IsChecked == true);

        // An empty name shows as "unknown" in the help text.
        var names = ModelNamesOf(source);

        return Ui.Column(2,
            offer,
            Ui.Wrap("A site that asks for several models gets the ones in your default set first. Known as: " + (names.Length == 0 ? "unknown" : names) + ".", "muted", "small"));
    }

    /// <summary>
    /// What a model can read and what it can give back, for one source.
    /// </summary>
    private Control? CanDoRow(SourceSetting source)
    {
        if (source.Skills.Count > 0 && !source.Skills.Contains("text.generate")) return null;

        // Declared before it is assigned so the save callback can capture the variable and reach
        // the editor through it.
        CanDoEditor? editor = null;

        editor = new CanDoEditor(
            SafeId(source.Id),
            source.Inputs,
            source.Outputs,
            () => _w.Engine.FactsOfSource(source.Id),
            () =>
            {
                // The editor's values are written into the stored source first, then the engine is
                // told that source properties changed.
                _w.Store.Update(s => editor!.WriteTo(s.Source(source.Id)));
                _w.Engine.SourcePropertiesChanged();
            });

        return editor.View;
    }

    /// <summary>
    /// Asking a model to think before it answers, for the kinds of model that accept it.
    /// </summary>
    private Control? ThinkingRow(SourceSetting source)
    {
        if (source.Skills.Count > 0 && !source.Skills.Contains("text.generate")) return null;

        // `glm` is true only for an API source whose service is "zai" or "zai-coding", and it
        // picks the help text below.
        var glm = source.Kind == "api" &&
                  source.Service is "zai" or "zai-coding";

        // The thinking checkbox exists only for OpenAI-compatible, LM Studio and Ollama sources
        // and for the GLM services; any other kind gets no row.
        var canSwitchThinking = source.Kind is "openai-compatible" or "lmstudio" or "ollama" || glm;
        if (!canSwitchThinking) return null;

        var think = new CheckBox
        {
            Content = "Let the model think before it answers",
            IsChecked = source.Thinking
        };

        AutomationProperties.SetAutomationId(think, "AddedSourceThinking-" + SafeId(source.Id));

        think.IsCheckedChanged += (_, _) =>
            _w.Store.Update(s => s.Source(source.Id).Thinking = think.IsChecked == true);

        var column = Ui.Column(2, think, Ui.Wrap(
            glm
                ? "GLM-5.3 always reasons a little. Unticked, the wallet asks for its lowest level of reasoning, so the answer comes quickly. A site may also ask for this."
                : "A model that thinks first (Qwen3.5, DeepSeek-R1 and the like) can spend minutes before its first word. Untick this for quick answers. A site may also ask for no thinking. A model that does not think is not changed.",
            "muted", "small"));

        // A Llama app or other llama.cpp server takes a number, not only off and on, and
        // lets a model that cannot stop be given a bound: a simple question then gets an
        // answer in seconds instead of minutes.
        if (source.Kind == "openai-compatible")
            column.Children.Add(ThinkingBudgetRow(source));

        return column;
    }

    private Control ThinkingBudgetRow(SourceSetting source)
    {
        // Shows the source's budget as it was when the row was built.
        var box = new TextBox { Text = source.ThinkingBudget.ToString(CultureInfo.InvariantCulture), Width = 90, MinWidth = 90 };
        AutomationProperties.SetAutomationId(box, "AddedSourceThinkingBudget-" + SafeId(source.Id));

        box.TextChanged += (_, _) =>
        {
            // `NumberStyles.None` accepts digits only, so "2000" parses while "2,000" or "-1" are
            // ignored.
            if (!int.TryParse(box.Text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var budget)) return;
            // Clamps to 0 through 20000: 50000 is kept as 20000.
            var kept = Math.Clamp(budget, 0, 20_000);

            // If the source is gone from the store, the lookup yields null, which never equals the
            // clamped value.
            if (_w.Store.Read(s => s.Sources.FirstOrDefault(x => x.Id == source.Id)?.ThinkingBudget) == kept) return;
            _w.Store.Update(s => s.Source(source.Id).ThinkingBudget = kept);
        };

        // On leaving the box the stored budget is shown again, or the row's original value if the
        // source is no longer stored.
        box.LostFocus += (_, _) => box.Text =
            _w.Store.Read(s => s.Sources.FirstOrDefault(x => x.Id == source.Id)?.ThinkingBudget ?? source.ThinkingBudget)
                .ToString(CultureInfo.InvariantCulture);

        return Ui.Column(2,
            Ui.Row(8, Ui.Text("Thinking limit, tokens", "small"), box),
            Ui.Wrap(
                "The most the model may spend on thinking before it must answer. A small model can think in circles for minutes; about 2000 gives it room and keeps the wait short. 0 means no limit. Works with the Llama app and other llama.cpp servers.",
                "muted", "small"));
    }

    /// <summary>
    /// The name a model is known by: its catalogue id, or, for one of your own, the vendor a
    /// service reaches plus its own id.
    /// </summary>
    private static string ModelNamesOf(SourceSetting source)
    {
        // A catalogue id wins over every other field.
        if (!string.IsNullOrWhiteSpace(source.ModelId))
            return ModelNames.Canon(source.ModelId);

        if (source.Kind == "openrouter") return ModelNames.Canon(source.Model);

        // For an API source the service's vendor is prefixed unless the name already has a slash:
        // vendor "V" and model "m1" give "V/m1", while "a/m1" stays as it is.
        if (source.Kind == "api")
        {
            var vendor = ApiServices.Find(source.Service)?.Vendor;
            var name = ModelNames.Canon(source.Model);

            return vendor is not null && !name.Contains('/')
                ? vendor + "/" + name
                : name;
        }

        // Any other kind is treated as a local model name.
        return ModelNames.FromLocal(source.Model);
    }
    private void WatchUpdates()
    {
        // Unsubscribing when the window closes stops the updater from calling into a closed
        // window; the first render follows straight away so the current state shows without
        // waiting for a change.
        _w.Updater.Changed += OnUpdaterChanged;
        Closed += (_, _) => _w.Updater.Changed -= OnUpdaterChanged;

        RenderUpdates();
    }
}
