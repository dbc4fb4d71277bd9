using Avalonia.Automation;
using Avalonia.Controls;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// What the other parts call and none of them defines: a site's model list, the editing of text
/// limits, and the agents' full access and revocation. The logic is that of the compiler-made
/// classes kept in SettingsWindow.DecompiledClosures.cs, which stays out of the build.
/// </summary>
internal sealed partial class SettingsWindow
{
    /// <summary>
    /// One ordered list of a site's models: up, down and remove per entry, and a choice of the
    /// offered models not yet in it. Every change hands the whole new list to
    /// <paramref name="chosen"/> and draws the page again.
    /// </summary>
    private Control SiteModelGroup(IReadOnlyList<RegistrySourceInfo> offered, IReadOnlyList<string> picked,
        Action<List<string>> chosen)
    {
        var panel = new StackPanel { Spacing = 5 };
        // Every source the wallet has, so a picked model that is not on offer here still shows
        // its state; only one that is gone from the sources is marked as such.
        var all = _w.Registry.ListSources();
        for (var i = 0; i < picked.Count; i++)
        {
            var index = i;
            var id = picked[i];
            var known = all.FirstOrDefault(s => s.Id == id);
            var up = Ui.Button("↑", "deny", "SiteModelUp-" + SafeId(id), () => Move(index, -1), "square");
            var down = Ui.Button("↓", "deny", "SiteModelDown-" + SafeId(id), () => Move(index, 1), "square");
            // Every copy of the id goes, and the rest keep their order.
            var remove = Ui.Button("Remove", "deny", "SiteModelRemove-" + SafeId(id),
                () => Save(picked.Where(x => x != id).ToList()), "small");
            up.IsEnabled = index > 0;
            down.IsEnabled = index < picked.Count - 1;
            var entry = Ui.Column(1,
                Ui.Wrap((index + 1) + ".  " + (known?.Name ?? id), "strong"),
                Ui.Wrap(known is null ? "no longer in your models" : known.StateText, "muted", "small"));
            panel.Children.Add(Ui.Columns("*,Auto,Auto,Auto", entry, up, down, remove));
        }

        var left = offered.Where(s => !picked.Contains(s.Id)).ToList();
        if (left.Count > 0)
        {
            var combo = new ComboBox { MinWidth = 280 };
            foreach (var source in left)
                combo.Items.Add(new ComboBoxItem { Content = source.Name, Tag = source.Id });
            // The first model is preselected, so Add works without a choice.
            combo.SelectedIndex = 0;
            AutomationProperties.SetAutomationId(combo, "SiteModelChoice");
            AutomationProperties.SetName(combo, "A model to add");
            var add = Ui.Button("Add", "deny", "SiteModelAdd", () =>
            {
                if (combo.SelectedItem is ComboBoxItem { Tag: string id })
                    Save([.. picked, id]);
            }, "small");
            panel.Children.Add(Ui.Row(8, combo, add));
        }
        return panel;

        // Swaps an entry with its neighbour; the buttons at the ends are disabled, and a move past
        // either end does nothing.
        void Move(int index, int by)
        {
            var target = index + by;
            if (target < 0 || target >= picked.Count) return;
            var ids = picked.ToList();
            (ids[index], ids[target]) = (ids[target], ids[index]);
            Save(ids);
        }

        void Save(List<string> ids)
        {
            chosen(ids);
            Render();
        }
    }

    /// <summary>The text limits of a site or of the wallet that are set of their own; null follows the next level.</summary>
    private sealed class TextLimitEdit
    {
        public int? InputChars { get; set; }
        public int? AnswerTokens { get; set; }
        public int? CallSeconds { get; set; }
        public int? ParallelCalls { get; set; }
        public int? CallsPerMinute { get; set; }
    }

    /// <summary>
    /// Changes the text limits of a site, or of the wallet for a null site; open sessions take the
    /// new limits at once. The page is not drawn again here, so a number box being typed in keeps
    /// the focus; the store's change redraws it once the focus leaves.
    /// </summary>
    private void EditLimits(SiteRecord? site, Action<TextLimitEdit> edit)
    {
        _w.Store.Update(s =>
        {
            if (site is null)
            {
                var limits = s.Limits;
                var own = new TextLimitEdit { InputChars = limits.TextInputChars, AnswerTokens = limits.TextAnswerTokens,
                    CallSeconds = limits.TextCallSeconds, ParallelCalls = limits.ParallelCalls, CallsPerMinute = limits.CallsPerMinute };
                edit(own);
                (limits.TextInputChars, limits.TextAnswerTokens, limits.TextCallSeconds, limits.ParallelCalls, limits.CallsPerMinute) =
                    (own.InputChars, own.AnswerTokens, own.CallSeconds, own.ParallelCalls, own.CallsPerMinute);
            }
            // A site forgotten since the page was drawn changes nothing.
            else if (s.Site(site.Origin) is { } stored)
            {
                var own = new TextLimitEdit { InputChars = stored.TextInputChars, AnswerTokens = stored.TextAnswerTokens,
                    CallSeconds = stored.TextCallSeconds, ParallelCalls = stored.ParallelCalls, CallsPerMinute = stored.CallsPerMinute };
                edit(own);
                (stored.TextInputChars, stored.TextAnswerTokens, stored.TextCallSeconds, stored.ParallelCalls, stored.CallsPerMinute) =
                    (own.InputChars, own.AnswerTokens, own.CallSeconds, own.ParallelCalls, own.CallsPerMinute);
            }
        });
        _w.Engine.LimitsChanged(site?.Origin);
    }

    /// <summary>
    /// What a site asked above the limits in force, field by field; null when it asked nothing
    /// above them (RequestedLimits.Above, as the consent panel decides it). Asking 50,000
    /// characters against 20,000 gives 50,000; asking 10,000 gives null.
    /// </summary>
    private static RequestedLimits? Beyond(TextLimitSet shown, RequestedLimits asked)
    {
        if (!asked.Above(shown)) return null;
        static int? Above(int? wanted, int now) => wanted > now ? wanted : null;
        return new RequestedLimits(Above(asked.InputChars, shown.InputChars),
            Above(asked.AnswerTokens, shown.AnswerTokens), Above(asked.CallSeconds, shown.CallSeconds),
            Above(asked.ParallelCalls, shown.ParallelCalls), Above(asked.CallsPerMinute, shown.CallsPerMinute));
    }

    /// <summary>Takes the fields the site asked beyond; the others keep their value.</summary>
    private static void Take(TextLimitEdit own, RequestedLimits beyond)
    {
        own.InputChars = beyond.InputChars ?? own.InputChars;
        own.AnswerTokens = beyond.AnswerTokens ?? own.AnswerTokens;
        own.CallSeconds = beyond.CallSeconds ?? own.CallSeconds;
        own.ParallelCalls = beyond.ParallelCalls ?? own.ParallelCalls;
        own.CallsPerMinute = beyond.CallsPerMinute ?? own.CallsPerMinute;
    }

    /// <summary>Clears every field, so the site follows the wallet's text limits again.</summary>
    private static void Clear(TextLimitEdit own) =>
        own.InputChars = own.AnswerTokens = own.CallSeconds = own.ParallelCalls = own.CallsPerMinute = null;

    /// <summary>
    /// Stores the full-access box of a managing agent and logs the change. Full access is kept only
    /// for an allowed agent; for any other status it is stored off whatever the box says.
    /// </summary>
    private void AgentFullAccessChanged(AgentRecord agent, CheckBox full)
    {
        var on = full.IsChecked == true;
        _w.Store.Update(s =>
        {
            if (s.Agents.FirstOrDefault(a => a.Id == agent.Id) is { } record)
                record.FullAccess = on && record.Status == "allowed";
        });
        LogAgentChange("changed", (on ? "Granted" : "Removed") + " Full access for " + agent.Name);
    }

    /// <summary>Forgets a managing agent (every record with its id), so its next connection asks again.</summary>
    private void RevokeAgent(AgentRecord agent)
    {
        _w.Store.Update(s => s.Agents.RemoveAll(a => a.Id == agent.Id));
        LogAgentChange("revoked", "Revoked " + agent.Name);
        Render();
    }

    /// <summary>What the person changed about a managing agent, in the activity log.</summary>
    private void LogAgentChange(string outcome, string change) => _w.Activity.Add(new ActivityEntry
    {
        At = DateTimeOffset.UtcNow,
        Origin = "wallet",
        Kind = "agent",
        Outcome = outcome,
        Actor = "you in the window",
        Change = change,
    });
}
