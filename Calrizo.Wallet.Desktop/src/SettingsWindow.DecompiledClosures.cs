/*
 * Builds the interactive parts of the settings window and the small objects that carry state into
 * their button, checkbox, combo and key handlers. Site model lists are drawn by awp; when a row or
 * choice object changes a list, it writes the list through the engine's SetSiteModels and then
 * calls Render, so the panel is rebuilt from saved settings rather than patched in place. Revoking
 * an agent and changing its Full access both go through Store.Update and add an entry to Activity.
 * Activity paging keeps the page in range and scrolls to the top, and the hotkey editor either
 * captures a key press or checks typed text before saving it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Desktop;

internal sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// The one style class given to every button built in this file.
    /// </summary>
    private const string ButtonClass = "deny";

    private sealed partial class gp
    {
        // One ordered preference list of a site's models, for text or for pictures: up, down
        // and remove buttons per entry, and a list of the models that are left to add.
        public void awp(string skill, List<string> ids)
        {
            SiteModelList list = new();
            list.owner = this;
            list.ids = ids;
            list.skill = skill;
            // Only the exact skill "image.generate" makes a picture list; any other skill is
            // treated as a text list.
            list.pictures = list.skill == "image.generate";
            // The suffix keeps the automation ids of a text list and a picture list apart, for
            // example SiteModelUp-… against SiteModelPicturesUp-… for the same host and model.
            string suffix = list.pictures ? "Pictures" : "";
            // Notes are keyed by model id; a model with no entry simply gets no note line.
            IReadOnlyDictionary<string, string> notes = awn._w.Engine.SiteModelNotes(site.Origin, list.skill);
            panel.Children.Add(Ui.Text(list.pictures ? "Models this site draws pictures with" : "Models this site is given", "label"));
            for (int i = 0; i < list.ids.Count; i++)
            {
                SiteModelRow row = new();
                row.list = list;
                row.index = i;
                row.id = row.list.ids[i];
                // known is null when the stored id matches none of the sources in all.
                RegistrySourceInfo? known = all.FirstOrDefault(s => s.Id == row.id);
                Button up = Ui.Button("↑", ButtonClass, "SiteModel" + suffix + "Up-" + host + "-" + SafeId(row.id), row.MoveUp, "square");
                Button down = Ui.Button("↓", ButtonClass, "SiteModel" + suffix + "Down-" + host + "-" + SafeId(row.id), row.MoveDown, "square");
                Button remove = Ui.Button("Remove", ButtonClass, "SiteModel" + suffix + "Remove-" + host + "-" + SafeId(row.id), row.Remove, "small");
                // The first entry cannot move up and the last cannot move down, so a one-entry
                // list has both arrows disabled.
                up.IsEnabled = row.index > 0;
                down.IsEnabled = row.index < row.list.ids.Count - 1;
                // A model that is no longer among the sources stays in the list, plainly marked.
                string state = known is null ? "no longer in your models" : known.StateText;
                // The engine's note on the model, shown only where there is one.
                StackPanel entry = Ui.Column(1, Ui.Wrap((row.index + 1) + ".  " + awo(row.id), "strong"), Ui.Wrap(state, "muted", "small"));
                string note;
                if (notes.TryGetValue(row.id, out note))
                {
                    TextBlock noteText = Ui.Wrap(note, "small");
                    noteText.Foreground = Ui.Brush("SignalDark");
                    AutomationProperties.SetAutomationId(noteText, "SiteModel" + suffix + "Note-" + host + "-" + SafeId(row.id));
                    entry.Children.Add(noteText);
                }
                panel.Children.Add(Ui.Columns("*,Auto,Auto,Auto", entry, up, down, remove));
            }
            // What is left to add: models not yet listed that serve this kind of request.
            List<RegistrySourceInfo> offered = all.Where(s => !list.ids.Contains(s.Id) && (list.pictures ? awn._w.Engine.ServesPictures(s.Id) : awn._w.Engine.ServesText(s.Id))).ToList();
            if (offered.Count > 0)
            {
                SiteModelChoice choice = new();
                choice.list = list;
                choice.combo = new ComboBox { MinWidth = 280 };
                foreach (RegistrySourceInfo item in offered)
                {
                    choice.combo.Items.Add(new ComboBoxItem { Content = item.Name, Tag = item.Id });
                }
                // The first offered model is preselected, so Add works without the user picking
                // one first.
                choice.combo.SelectedIndex = 0;
                AutomationProperties.SetAutomationId(choice.combo, "SiteModel" + suffix + "Choice-" + host);
                Button add = Ui.Button("Add", ButtonClass, "SiteModel" + suffix + "Add-" + host, choice.Add, "small");
                panel.Children.Add(Ui.Row(8, choice.combo, add));
            }
        }

        // Saves whether this site is shown the models' names.
        public void awq(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox (IsChecked null) is saved as false.
            awn._w.Engine.SetShowModelNames(site.Origin, names.IsChecked.GetValueOrDefault());
        }
    }

    /// <summary>
    /// Shared by every row and the add choice of one list: ids is the live order they edit, and
    /// owner gives them the engine, the site and Render.
    /// </summary>
    private sealed class SiteModelList
    {
        public List<string> ids;
        public string skill;
        public bool pictures;
        public gp owner;

        // Swaps an entry with its neighbour and saves the new order.
        public void Move(int index, int by)
        {
            int target = index + by;
            // Moving the first entry up or the last one down is ignored, and nothing is saved.
            if (target < 0 || target >= ids.Count)
            {
                return;
            }
            (ids[index], ids[target]) = (ids[target], ids[index]);
            owner.awn._w.Engine.SetSiteModels(owner.site.Origin, skill, ids);
            owner.awn.Render();
        }

        // A model not yet in the list that serves this kind of request.
        public bool Offers(RegistrySourceInfo s)
        {
            return !ids.Contains(s.Id) && (pictures ? owner.awn._w.Engine.ServesPictures(s.Id) : owner.awn._w.Engine.ServesText(s.Id));
        }
    }

    private sealed class SiteModelRow
    {
        public string id;
        public int index;
        public SiteModelList list;

        public bool Matches(RegistrySourceInfo s)
        {
            return s.Id == id;
        }
        public void MoveUp()
        {
            list.Move(index, -1);
        }

        public void MoveDown()
        {
            list.Move(index, 1);
        }

        public void Remove()
        {
            // Builds a new list without every copy of this id rather than editing list.ids; the
            // Render that follows redraws from what was saved.
            List<string> remaining = list.ids.Where(x => x != id).ToList();
            list.owner.awn._w.Engine.SetSiteModels(list.owner.site.Origin, list.skill, remaining);
            list.owner.awn.Render();
        }
    }

    private sealed class SiteModelChoice
    {
        public ComboBox combo;
        public SiteModelList list;

        public void Add()
        {
            if (combo.SelectedItem is not ComboBoxItem item || item.Tag is not string id)
            {
                return;
            }
            // Appends to the end, so a newly added model comes last in preference.
            list.ids.Add(id);
            list.owner.awn._w.Engine.SetSiteModels(list.owner.site.Origin, list.skill, list.ids);
            list.owner.awn.Render();
        }
    }

    // A settings panel that an arrow button opens and closes.
    private sealed class hf
    {
        public HashSet<string> open;
        public string key;
        public Button arrow;
        public string what;
        public Control? shown;
        public StackPanel box;
        public Func<Control> details;

        internal void ayq()
        {
            // The arrow names its own direction - "Show", and "Hide" while the panel is
            // open - in the name screen readers read and as the tooltip over it.
            bool isOpen = open.Contains(key);
            // The state comes only from whether key is in open, not from shown, so the arrow and
            // the panel agree with the set.
            arrow.Content = isOpen ? "▴" : "▾";
            AutomationProperties.SetName(arrow, (isOpen ? "Hide the settings of " : "Show the settings of ") + what);
            ToolTip.SetTip(arrow, isOpen ? "Hide the settings" : "Show the settings");
        }

        internal void ayr()
        {
            // HashSet.Remove returns true only if the key was present, so this single call both
            // tests whether the panel is open and closes it.
            if (open.Remove(key))
            {
                if (shown is not null)
                {
                    box.Children.Remove(shown);
                }
                shown = null;
            }
            else
            {
                open.Add(key);
                // Details are built fresh on each opening and are dropped from box on closing.
                shown = details();
                box.Children.Add(shown);
            }
            ayq();
        }
    }

    private sealed class hv
    {
        public SourceSetting source;
        public SettingsWindow baq;
        public Predicate<string> bar;

        internal bool bas(string id)
        {
            return id == source.Id;
        }
    }

    private sealed class hw
    {
        public string skill;
        public hv bat;

        internal void bau()
        {
            // The -1 and +1 here move this source one place earlier or later in the added order
            // for this skill.
            bat.baq.MoveAddedSourceOrder(skill, bat.source.Id, -1);
        }

        internal void bav()
        {
            bat.baq.MoveAddedSourceOrder(skill, bat.source.Id, 1);
        }
    }

    private sealed class hx
    {
        public List<string> ids;
        public hw baw;

        public void bax()
        {
            ids.Add(baw.bat.source.Id);
            // The list gets this source appended and is saved through the registry's SetOrder,
            // with null in the second argument, before the window is redrawn.
            baw.bat.baq._w.Registry.SetOrder(baw.skill, null, ids, "you in the window");
            baw.bat.baq.Render();
        }
    }

    private sealed class hy
    {
        public string sourceId;

        public bool bay(string id)
        {
            return id == sourceId;
        }
    }

    private sealed class im
    {
        public string primary;
        public string id;

        public bool bcg(RegistryChainInfo c)
        {
            return c.Language == primary;
        }

        public bool bch(string sourceId)
        {
            return sourceId == id;
        }
    }

    private sealed class iz
    {
        public AgentRecord agent;
        public SettingsWindow bda;
        public Func<AgentRecord, bool>? bdb;
        public Predicate<AgentRecord>? bdc;
        public Action<WalletSettings>? bdd;
        public void bdf()
        {
            // The ?? assignment creates the update delegate once and reuses it on later calls.
            bda._w.Store.Update(bdd ?? (bdd = new Action<WalletSettings>(bdg)));
            bda._w.Activity.Add(new ActivityEntry
            {
                At = DateTimeOffset.UtcNow,
                Origin = "wallet",
                Kind = "agent",
                Outcome = "revoked",
                Actor = "you in the window",
                Change = "Revoked " + agent.Name
            });
            bda.Render();
        }

        public void bdg(WalletSettings s)
        {
            // RemoveAll drops every agent whose Id matches, so duplicates under one Id all go.
            s.Agents.RemoveAll(bdc ?? (bdc = new Predicate<AgentRecord>(bdh)));
        }

        public bool bdh(AgentRecord a)
        {
            return a.Id == agent.Id;
        }
    }

    private sealed class ja
    {
        public CheckBox full;
        public iz bdi;
        public Action<WalletSettings>? bdj;

        public void bdk(object sender, RoutedEventArgs e)
        {
            bdi.bda._w.Store.Update(bdj ?? (bdj = new Action<WalletSettings>(bdl)));
            bdi.bda._w.Activity.Add(new ActivityEntry
            {
                At = DateTimeOffset.UtcNow,
                Origin = "wallet",
                Kind = "agent",
                Outcome = "changed",
                Actor = "you in the window",
                Change = (full.IsChecked.GetValueOrDefault() ? "Granted" : "Removed") + " Full access for " + bdi.agent.Name
            });
        }

        public void bdl(WalletSettings s)
        {
            AgentRecord? record = s.Agents.FirstOrDefault(a => a.Id == bdi.agent.Id);
            if (record is not null)
            {
                // Full access stays on only while the box is checked and the agent's status is
                // "allowed"; an agent that is missing from the settings is left alone.
                record.FullAccess = full.IsChecked.GetValueOrDefault() && record.Status == "allowed";
            }
        }
    }

    private sealed class jd
    {
        public SettingsWindow bdq;
        public int pages;
        /// <summary>
        /// Clamps into 0 … pages-1, for example to 7 with 5 pages shows page 4, and -1 shows page
        /// 0; Math.Clamp throws if pages is below 1, because the maximum would then be below the
        /// minimum.
        /// </summary>
        public void bdr(int to)
        {
            bdq._activityPage = Math.Clamp(to, 0, pages - 1);
            bdq.Render();
            // The reset is posted at background priority so it runs after Render has replaced the
            // content.
            Dispatcher.UIThread.Post(() => bdq._content.Offset = new Vector(bdq._content.Offset.X, 0), DispatcherPriority.Background);
        }

        public void bds()
        {
            bdq._content.Offset = new Vector(bdq._content.Offset.X, 0);
        }

        public void bdt()
        {
            bdr(0);
        }

        public void bdu()
        {
            bdr(bdq._activityPage - 1);
        }

        public void bdv()
        {
            bdr(bdq._activityPage + 1);
        }

        public void bdw()
        {
            bdr(pages - 1);
        }
    }

    private sealed class je
    {
        public ComboBox size;
        public jd bdx;

        public void bdy(object sender, SelectionChangedEventArgs e)
        {
            // Ignores an empty selection, a Tag that is not an int, and a size that is already in
            // use.
            if (size.SelectedItem is not ComboBoxItem item || item.Tag is not int chosen || chosen == _activitySize)
            {
                return;
            }
            // Keeps the first visible entry in view: page 3 at size 20 starts at entry 60, and
            // with size 50 that is page 60/50 = 1, which holds entries 50–99.
            int first = bdx.bdq._activityPage * _activitySize;
            _activitySize = chosen;
            bdx.bdq._activityPage = first / chosen;
            bdx.bdq.Render();
        }
    }

    private sealed class js
    {
        public EverywhereFeature feature;
        public string other;
        public SettingsWindow bfp;
        public TextBlock message;
        public TextBox box;
        public string current;
        public Action<string> save;
        public bool capturing;

        internal string bfq(WalletSettings s)
        {
            // Check reads the Check hotkey; any other feature reads the Dictation one.
            return feature == EverywhereFeature.Check ? s.Everywhere.CheckHotkey : s.Everywhere.DictationHotkey;
        }

        internal void bfr(string text)
        {
            // Validate also gets the other feature's hotkey and the probe, and it returns either a
            // hotkey or a problem text to show.
            var (hotkey, problem) = HotkeyRules.Validate(text, feature, other, bfp._w.HotkeyProbe);
            if (hotkey is not { } chosen)
            {
                message.Text = problem;
                message.Classes.Remove("muted");
                message.Classes.Add("strong");
                return;
            }
            message.Classes.Remove("strong");
            message.Classes.Add("muted");
            message.Text = chosen.ToString() + " is free; the wallet listens for it now.";
            box.Text = chosen.ToString();
            // Saves only a real change; retyping the current hotkey just confirms it in the
            // message.
            if (chosen.ToString() != current)
            {
                save(chosen.ToString());
            }
        }

        internal void bfs()
        {
            capturing = true;
            box.Text = "Press the new keys, Esc to cancel";
            message.Text = "";
            box.Focus(NavigationMethod.Unspecified);
        }

        internal void bft(object sender, KeyEventArgs e)
        {
            if (!capturing)
            {
                return;
            }
            // Each key is marked handled while capturing, so it does not reach other handlers.
            e.Handled = true;
            switch (e.Key)
            {
                case Key.LeftCtrl:
                case Key.RightCtrl:

                case Key.LeftAlt:
                case Key.RightAlt:

                case Key.LeftShift:
                case Key.RightShift:

                case Key.LWin:
                case Key.RWin:

                case Key.System:
                    // A modifier pressed on its own leaves capture running, waiting for the main
                    // key.
                    return;
            }
            capturing = false;
            if (e.Key == Key.Escape)
            {
                box.Text = current;
                return;
            }
            string? name = KeyName(e.Key);
            if (name is null)
            {
                box.Text = current;
                message.Text = "The wallet does not know that key. Use a letter, a digit, F1 to F24, Space, or a named key such as Home.";
                return;
            }
            // Modifiers are always written in the order Ctrl, Alt, Shift, Win, then the key, so
            // Shift+Ctrl+K becomes "Ctrl+Shift+K".
            string text = string.Join('+', new[]
            {
                e.KeyModifiers.HasFlag(KeyModifiers.Control) ? "Ctrl" : null,
                e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? "Alt" : null,
                e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? "Shift" : null,
                e.KeyModifiers.HasFlag(KeyModifiers.Meta) ? "Win" : null,
                name
            }.Where(p => p is not null));
            bfr(text);
        }

        internal void bfu(object sender, RoutedEventArgs e)
        {
            // An event during capture abandons it and puts back the current hotkey instead of
            // saving the prompt text.
            if (capturing)
            {
                capturing = false;
                box.Text = current;
                return;
            }
            // Text is checked only if it differs from the current hotkey after trimming; a null
            // Text counts as empty.
            if ((box.Text ?? "").Trim() != current)
            {
                bfr(box.Text);
            }
        }

        internal void bfv(object sender, KeyEventArgs e)
        {
            // Enter commits typed text only outside capture.
            if (e.Key != Key.Enter || capturing)
            {
                return;
            }
            e.Handled = true;
            bfr(box.Text);
        }
    }
}
