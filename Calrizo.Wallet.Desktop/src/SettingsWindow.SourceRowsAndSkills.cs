/*
 * Builds the settings window's rows for added model sources and paid speech sources, the
 * OpenRouter key controls, and the skills page. Each source row goes through FoldRow, with its
 * detail panel supplied as a callback. User actions call into the registry or the secrets store
 * and then usually call Render. Order controls read a skill's language-neutral chain, change a
 * copied list of source ids, and write the whole list back with SetOrder. The skills page walks
 * every chain in one settings snapshot, draws its stops, and asks the Router which source would
 * answer for a fixed set of languages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Automation;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Geometry = Avalonia.Media.Geometry;

namespace Calrizo.Wallet.Desktop;

internal sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Builds the header row for a user-added source and picks agent or model details by Kind. The
    /// name falls back from registry Name to Label, Model, then Id. A source with no skills is
    /// labelled as text.generate.
    /// </summary>
    private Control AddedSourceRow(SourceSetting source)
    {
        var info = _w.Registry.ListSources().FirstOrDefault(s => s.Id == source.Id);
        var invalid = _w.Sources.InvalidTextSources.FirstOrDefault(x => x.Id == source.Id);
        // The invalid message replaces the state text only when the registry also lists the
        // source; otherwise it is not shown.
        if (invalid != null && info != null) info = info with { StateText = "invalid: " + invalid.Message };
        var enabled = new CheckBox { Content = "Use it", IsChecked = source.Enabled };
        AutomationProperties.SetAutomationId(enabled, "AddedSourceEnabled-" + source.Id);
        enabled.IsCheckedChanged += (_, _) =>
        {
            // Unlike speech rows, toggling here calls Render, so the header state text is rebuilt.
            _w.Registry.EnableSource(source.Id, enabled.IsChecked == true, "you in the window");
            Render();
        };
        var name = info?.Name ?? source.Label ?? source.Model ?? source.Id;
        // Only the part before the first " · " goes in the header, so "Alpha · beta" shows as
        // "Alpha". The full name stays for the details panel.
        var firstName = name.Split(" · ")[0];
        var isAgent = source.Kind == "agent";
        var capability = isAgent ? "Agent" : Vocabulary.SkillName(source.Skills.FirstOrDefault() ?? "text.generate");
        return FoldRow(ModelLine(enabled, firstName, info?.StateText ?? "configured"),
            Ui.Chip(capability, isAgent ? "" : "outline"),
            _openSources, source.Id, "AddedSourceExpand-" + source.Id, firstName,
            () => isAgent ? AgentSourceDetails(source, info) : AddedSourceDetails(source, info, name));
    }

    /// <summary>
    /// Lays out the details as a column: name, id, route summary and endpoint. Then come the
    /// optional offer, can-do and thinking rows, the per-skill order controls, and the Edit and
    /// Remove buttons.
    /// </summary>
    private Control AddedSourceDetails(
        SourceSetting source,
        RegistrySourceInfo? info,
        string name)
    {
        var edit = Ui.Button("Edit", "deny", "AddedSourceEdit-" + source.Id,
            () => _w.Ui.OpenAddModel(source.Id), "small");
        var remove = Ui.Button("Remove", "deny", "AddedSourceRemove-" + source.Id,
            () =>
            {
                // The false argument and applyChanges are passed through unchanged; Render follows
                // so the removed row disappears.
                _w.Registry.RemoveSource(source.Id, "you in the window", false, applyChanges: true);
                Render();
            }, "small");
        // An empty skill list counts as text.generate, the same default used in the header and in
        // the order panel.
        var route = (source.Skills.Count == 0
            ? new[] { "text.generate" }
            : source.Skills.ToArray());
        // With no state text, text.generate and no languages, this reads "configured ·
        // text.generate · any language".
        var routeText = (info?.StateText ?? "configured") + " · " + string.Join(", ", route) +
                        (source.Languages is not { Count: > 0 }
                            ? " · any language"
                            : " · " + string.Join(", ", source.Languages));
        routeText += source.LabelFromAgent ? " · label supplied by agent" : "";
        var endpointText = (source.Endpoint ?? "No endpoint") +
                           (source.Model == null ? "" : " · " + source.Model);
        var content = Ui.Column(7,
            Ui.Wrap(name, "strong"),
            Ui.Wrap(source.Id, "mono", "small"),
            Ui.Wrap(routeText, "muted"),
            Ui.Wrap(endpointText, "mono", "small"));
        // Each optional row is added only when its builder returns a control, so a source can show
        // none of them.
        var offer = OfferRow(source);
        if (offer != null) content.Children.Add(offer);
        var canDo = CanDoRow(source);
        if (canDo != null) content.Children.Add(canDo);
        var thinking = ThinkingRow(source);
        if (thinking != null) content.Children.Add(thinking);
        content.Children.Add(AddedSourceOrder(source));
        content.Children.Add(Ui.Row(8, edit, remove));
        return content;
    }

    /// <summary>
    /// Adds one row per distinct skill, showing where this source sits in that skill's chain with
    /// no language. If the source is not in the chain, only an "Add to order" button is shown.
    /// </summary>
    private Control AddedSourceOrder(SourceSetting source)
    {
        var panel = new StackPanel { Spacing = 5 };
        var skills = (source.Skills.Count == 0 ? ["text.generate"] : source.Skills.ToArray()).Distinct(StringComparer.Ordinal);
        foreach (var skill in skills)
        {
            var chain = _w.Registry.ListChains(skill).FirstOrDefault(c => c.Language == null);
            // The ids are copied to a list so the add button can append this source at the end and
            // hand the full list to SetOrder.
            var ids = chain?.OrderedSourceIds.ToList() ?? [];
            var position = ids.FindIndex(id => id == source.Id);
            if (position < 0)
            {
                panel.Children.Add(Ui.Row(8, Ui.Text(Vocabulary.SkillName(skill) + " order", "label"),
                    Ui.Button("Add to order", "deny", "AddedSourceOrderAdd-" + SafeId(source.Id) + "-" + SafeId(skill), () =>
                    {
                        ids.Add(source.Id);
                        _w.Registry.SetOrder(skill, null, ids, "you in the window");
                        Render();
                    }, "small")));
                continue;
            }
            var up = Ui.Button("↑", "deny", "AddedSourceOrderUp-" + SafeId(source.Id) + "-" + SafeId(skill),
                () => MoveAddedSourceOrder(skill, source.Id, -1), "square");
            var down = Ui.Button("↓", "deny", "AddedSourceOrderDown-" + SafeId(source.Id) + "-" + SafeId(skill),
                () => MoveAddedSourceOrder(skill, source.Id, +1), "square");
            // Positions are zero-based. At index 0 of 3 the row reads "1 of 3", up is disabled and
            // down is enabled.
            up.IsEnabled = position > 0;
            down.IsEnabled = position < ids.Count - 1;
            panel.Children.Add(Ui.Row(8,
                Ui.Text(Vocabulary.SkillName(skill) + " order", "label"),
                Ui.Text((position + 1).ToString(CultureInfo.InvariantCulture) + " of " + ids.Count.ToString(CultureInfo.InvariantCulture), "muted", "small"),
                up, down));
        }
        return Ui.Box("field", panel);
    }

    /// <summary>
    /// Reads the chain again at click time and swaps the source with its neighbour, so ids [a, b,
    /// c] with b moved by -1 become [b, a, c]. A source that is missing, or a move past either end,
    /// changes nothing and skips Render.
    /// </summary>
    private void MoveAddedSourceOrder(string skill, string sourceId, int by)
    {
        var chain = _w.Registry.ListChains(skill).FirstOrDefault(c => c.Language == null);
        var ids = chain?.OrderedSourceIds.ToList();
        if (ids == null) return;
        var at = ids.FindIndex(id => id == sourceId);
        var to = at + by;
        if (at < 0 || to < 0 || to >= ids.Count) return;
        (ids[at], ids[to]) = (ids[to], ids[at]);
        _w.Registry.SetOrder(skill, null, ids, "you in the window");
        Render();
    }

    /// <summary>
    /// Turns every character that is not a letter or digit into '-', so "x:y.z" becomes "x-y-z",
    /// for use inside automation ids.
    /// </summary>
    private static string SafeId(string value) =>
        new([.. value.Select(c => char.IsLetterOrDigit(c) ? c : '-')]);

    /// <summary>
    /// A count of zero or less reads as "any language"; 3 reads as "3 languages".
    /// </summary>
    private static string LanguageCountText(ISpeechSource source) =>
        source.LanguageCount <= 0
            ? "any language"
            : source.LanguageCount.ToString(CultureInfo.InvariantCulture) + " languages";

    /// <summary>
    /// Opens the page through the shell, and Dispose releases the returned process handle. Only
    /// Win32 and invalid-operation failures are caught and reported with an info box.
    /// </summary>
    private void OpenLlamaPage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LocalRuntimes.LlamaPage) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _w.Ui.ShowInfo(new InfoModel("Llama", "Could not open the browser. Go to https://llama.app yourself.", null, null));
        }
    }

    /// <summary>
    /// The checkbox is ticked when settings have no entry for this source. Toggling it updates the
    /// registry without calling Render.
    /// </summary>
    private Control SpeechSourceRow(ISpeechSource source, WalletSettings settings,
        Func<Control> description, Func<Control?> extras)
    {
        var enabled = new CheckBox
        {
            Content = "Use it",
            IsChecked = settings.Sources.FirstOrDefault(x => x.Id == source.Id)?.Enabled ?? true
        };
        AutomationProperties.SetAutomationId(enabled, "SourceEnabled-" + source.Id);
        AutomationProperties.SetName(enabled, "Use " + source.Name);
        enabled.IsCheckedChanged += (_, _) => _w.Registry.EnableSource(source.Id, enabled.IsChecked == true, "you in the window");
        // NeedsModel shows "Not found". Any state not listed above it shows "Failed".
        var state = source.State switch
        {
            SourceState.Ready => Ui.Chip("Ready", ""),
            SourceState.NeedsKey => Ui.Chip("No key", "outline"),
            SourceState.Unavailable => Ui.Chip("Unavailable", "outline"),
            _ => Ui.Chip(source.State == SourceState.NeedsModel ? "Not found" : "Failed", "ink")
        };
        // The fold key is prefixed with "speech:", so it stays distinct from added-source ids,
        // which use the same _openSources state.
        return FoldRow(ModelLine(enabled, source.Name, "paid speech, your own key"), state, _openSources, "speech:" + source.Id,
            "SourceExpand-" + source.Id, source.Name, () => SpeechSourceDetails(source, description, extras));
    }

    private Control SpeechSourceDetails(ISpeechSource source, Func<Control> description, Func<Control?> extras)
    {
        // Explicit languages are listed by display name; otherwise the count text from
        // LanguageCountText is used.
        var languages = source.Languages == null ? LanguageCountText(source) : string.Join(", ", source.Languages.Select(Vocabulary.LanguageName));
        var tags = new WrapPanel();
        // Cost is estimated for a 5-second clip. Speed shows one decimal only once a time has been
        // measured.
        var facts = new[]
        {
            new { Title = "languages", Value = languages },
            new { Title = "runs", Value = source.Runs },
            new { Title = "speed", Value = source.HasMeasuredSeconds
                ? "≈ " + source.ApproxSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s"
                : "not measured yet" },
            new { Title = "cost", Value = source.Paid
                ? "≈ " + Money.Show(source.EstimateCost(5)) + " / 5 s"
                : "no cloud bill" }
        };
        foreach (var fact in facts)
        {
            var label = new TextBlock();
            // Each tag pairs a small monospace title run with a larger value run in one TextBlock.
            label.Inlines!.Add(new Run(fact.Title + " ") { FontFamily = (FontFamily)Application.Current!.FindResource("Mono")!, Foreground = Ui.Brush("Sign"), FontSize = 11.5 });
            label.Inlines.Add(new Run(fact.Value) { FontSize = 12, Foreground = Ui.Brush("Ink2") });
            var tag = Ui.Box("tag", label);
            tag.Margin = new Thickness(0, 0, 6, 4);
            tags.Children.Add(tag);
        }
        // The caller's description and extras callbacks run here, so they are built each time the
        // details are built; a null extra is left out.
        var content = Ui.Column(6, description(), tags, Ui.Wrap(source.StateText, "small"));
        var extra = extras();
        if (extra != null) content.Children.Add(extra);
        return content;
    }

    /// <summary>
    /// Builds the OpenRouter key editor. hasKey is read once, and it sets both the save label and
    /// whether a Remove button appears.
    /// </summary>
    private Control? KeyExtras()
    {
        var content = new StackPanel { Spacing = 8 };
        var hasKey = _w.Registry.ListSources().FirstOrDefault(s => s.Id == OpenRouterSource.SourceId)?.HasApiKey == true;
        var input = new TextBox { MinWidth = 300, PasswordChar = '•', Watermark = "sk-or-…" };
        AutomationProperties.SetAutomationId(input, "KeyInput");
        var save = Ui.Button(hasKey ? "Replace the key" : "Add the key", "deny", "KeySave", () =>
        {
            // Blank or whitespace input does nothing. Otherwise the call waits for SetApiKeyAsync
            // to finish, clears the box, shows any failure message, and renders.
            if (string.IsNullOrWhiteSpace(input.Text)) return;
            var result = _w.Registry.SetApiKeyAsync(OpenRouterSource.SourceId, input.Text, "you in the window", applyChanges: true).GetAwaiter().GetResult();
            input.Text = "";
            if (!result.Ok) _w.Ui.ShowInfo(new InfoModel("API key", result.Message, null, null));
            Render();
        }, "small");
        content.Children.Add(Ui.Row(8, input, save));
        var import = Ui.Button("Import from a file…", "deny", "KeyImport", async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "A text file with your OpenRouter key",
                AllowMultiple = false
            });
            // A cancelled picker or a file with no local path ends quietly. The chosen file is
            // passed to the secrets store under "openrouter".
            if (files.Count == 0) return;
            var path = files[0].TryGetLocalPath();
            if (path == null) return;
            _w.Secrets.ImportFromFile("openrouter", path);
            Render();
        }, "small");
        var row = Ui.Row(8, import);
        if (hasKey)
            row.Children.Add(Ui.Button("Remove the key", "deny", "KeyRemove", () =>
            {
                _w.Secrets.Remove("openrouter");
                Render();
            }, "small"));
        content.Children.Add(row);
        return content;
    }

    private void SkillsPage(StackPanel page)
    {
        // Draws one section per chain from a single settings snapshot. Each section has the
        // chain's stops in a card and the manager's suggestions below it.
        Head(page, "Skills & fallbacks", "Each skill has a route of sources. A source that is off, busy, failing or does not know the language is skipped and the next stop answers. A paid stop runs only if you allow it.");
        var settings = _w.Store.Snapshot();
        foreach (var chain in settings.Chains)
        {
            var title = Vocabulary.SkillName(chain.Skill) + (chain.Language == null ? "" : " · " + Vocabulary.LanguageName(chain.Language));
            page.Children.Add(Section(title, Ui.Text(chain.Skill + (chain.Language == null ? "" : " / " + chain.Language), "mono")));
            var stops = new StackPanel { Spacing = 10 };
            // Each stop is resolved first as a speech source, then as a text source, and stops
            // matching neither are skipped. The index i still counts every stop, so the position
            // and total passed on match the full chain.
            for (var i = 0; i < chain.Stops.Count; i++)
            {
                var stop = chain.Stops[i];
                var speech = _w.Sources.All.FirstOrDefault(s => s.Id == stop.SourceId);
                if (speech != null)
                    stops.Children.Add(StopRow(chain.Skill, chain.Language, i, chain.Stops.Count, stop, speech));
                else
                {
                    var text = _w.Sources.FindText(stop.SourceId);
                    if (text != null)
                        stops.Children.Add(TextStopRow(chain.Skill, chain.Language, i, chain.Stops.Count, stop, text));
                }
            }
            // An empty route says so rather than showing an empty card.
            if (stops.Children.Count == 0)
                stops.Children.Add(Ui.Wrap("No model on this route yet: add one on My models.", "muted", "small"));
            page.Children.Add(Ui.Box("card", stops));
            var manager = new StackPanel { Spacing = 6 };
            manager.Children.Add(Ui.Text("Manager suggests", "label"));
            // Suggestions are shown for ru, sk, en and for no language given.
            foreach (var language in new string?[] { "ru", "sk", "en", null })
            {
                var label = language == null ? "Language not given" : Vocabulary.LanguageName(language);
                // Picks the chain for the skill in the language's primary language, then the
                // skill's language-neutral chain, then the chain being drawn.
                var ask = settings.Chains.FirstOrDefault(c => c.Skill == chain.Skill && c.Language == Vocabulary.PrimaryLanguage(language))
                          ?? settings.Chains.FirstOrDefault(c => c.Skill == chain.Skill && c.Language == null)
                          ?? chain;
                // Text generation is planned over the text sources with the text planner. Other
                // skills are planned over all speech sources and explained for the language.
                var who = chain.Skill == "text.generate"
                    ? Router.ExplainText(Router.PlanText(ask,
                        _w.Sources.Text, settings.IsOn, language))
                    : Router.Explain(Router.Plan(ask, _w.Sources.All, settings.IsOn, language), language);
                manager.Children.Add(Ui.Wrap(label + ": " + who, "small"));
            }
            page.Children.Add(Ui.Box("manager", manager));
        }

    }
}
