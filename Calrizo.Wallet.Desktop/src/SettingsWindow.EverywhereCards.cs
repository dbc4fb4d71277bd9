/*
 * Builds the Everywhere tab's cards: one for dictation, one for the check, and a shared card about
 * money and fallbacks. Each card draws from the settings snapshot passed in, and every control
 * writes back through _w.Store.Update, most of them only after _w.Store.Read shows the stored
 * value really differs. Changes that alter which controls exist call Render to rebuild the tab;
 * text edits do not. Turning a feature on for the first time goes through FeatureHead, which puts
 * the feature in _explaining and re-renders so Explanation appears. Only its confirm button then
 * sets the feature's Explained and On flags together.
 */
using System;
using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The Everywhere tab: dictation and the check, each a switch that explains
/// itself the first time, with its own status and its own hotkey.
/// </summary>
internal sealed partial class SettingsWindow
{
    /// <summary>One feature's part of the Everywhere tab.</summary>
    private Control DictationCard(EverywhereSettings settings, FeatureStatus status)
    {
        var card = Ui.Column(10);
        // Turning dictation on through this setter also marks it explained, so the explanation
        // step is skipped the next time the switch is flipped on.
        card.Children.Add(FeatureHead(
            "Dictation",
            "Press the hotkey, speak, and the words are typed into the field that has the focus: "
                + "a browser, an editor, a chat.",
            settings.DictationOn,
            EverywhereFeature.Dictation,
            "EverywhereDictationSwitch",
            on => _w.Store.Update(s =>
            {
                s.Everywhere.DictationOn = on;
                if (on)
                {
                    s.Everywhere.DictationExplained = true;
                }
            }),
            settings.DictationExplained));
        // _explaining holds the features whose switch was flipped on before they were explained;
        // the explanation box stays until its confirm or cancel button removes the feature.
        if (_explaining.Contains(EverywhereFeature.Dictation))
        {
            card.Children.Add(Explanation(
                EverywhereFeature.Dictation,
                DictationExplained,
                "EverywhereDictation"));
        }

        // With dictation off, the card is just the head and any open explanation; status, hotkey,
        // mode and language appear only once it is on.
        if (!settings.DictationOn)
        {
            return card;
        }

        card.Children.Add(StatusLine(status, settings.DictationHotkey,
            "listening for it in every program", "EverywhereDictationStatus"));
        card.Children.Add(HotkeyRow("Hotkey", settings.DictationHotkey,
            EverywhereFeature.Dictation, "EverywhereHotkey",
            text => _w.Store.Update(s => s.Everywhere.DictationHotkey = text)));

        var mode = Ui.Column(4);
        mode.Children.Add(Ui.Text("How it records", "strong"));
        foreach (var (value, text, id) in new[]
        {
            ("hold", "Hold to talk: it records while you hold the hotkey and types when you let go",
                "EverywhereMode-hold"),
            ("toggle", "Press to start, press to stop: one press starts the recording, the next one ends it",
                "EverywhereMode-toggle"),
        })
        {
            var chosen = value;
            // Any stored mode other than "toggle", null or unknown included, checks the hold
            // button. For example, a stored "push" leaves hold checked and toggle unchecked.
            var radio = new RadioButton
            {
                Content = text,
                GroupName = "EverywhereMode",
                IsChecked = settings.DictationMode == value
                    || (settings.DictationMode != "toggle" && value == "hold"),
            };
            AutomationProperties.SetAutomationId(radio, id);
            // The handler is attached after IsChecked is set, so building the buttons writes
            // nothing.
            radio.IsCheckedChanged += (_, _) =>
            {
                // The event fires for the button losing its check as well; only the newly checked
                // one whose value differs from the stored mode writes.
                if (radio.IsChecked == true && _w.Store.Read(s => s.Everywhere.DictationMode) != chosen)
                {
                    _w.Store.Update(s => s.Everywhere.DictationMode = chosen);
                }
            };
            mode.Children.Add(radio);
        }

        mode.Children.Add(Ui.Wrap(
            "Esc drops a recording. One recording lasts at most 60 seconds.",
            "muted", "small"));
        card.Children.Add(mode);
        card.Children.Add(LanguageRow(settings.DictationLanguage));
        card.Children.Add(Ui.Wrap(
            "The sound goes to your own speech model, by the speech route of My models and "
                + "Skills & fallbacks. Nothing is recorded unless dictation is on and you press its "
                + "hotkey; the wallet keeps neither the sound nor the words.",
            "muted", "small"));
        return card;
    }

    /// <summary>
    /// The language spoken while dictating. A model small enough to run on
    /// a CPU hears a language better when it is told it; automatic is for a
    /// model that tells the language apart itself.
    /// </summary>
    private Control LanguageRow(string? current)
    {
        var box = new ComboBox { MinWidth = 230 };
        AutomationProperties.SetAutomationId(box, "EverywhereLanguage");
        AutomationProperties.SetName(box, "Language of dictation");
        // An empty Tag stands for automatic; the selection handler turns it into a null language
        // in the store.
        box.Items.Add(new ComboBoxItem { Content = "Automatic: the speech model finds the language", Tag = "" });
        foreach (var code in DictationLanguages)
        {
            box.Items.Add(new ComboBoxItem { Content = Vocabulary.LanguageName(code), Tag = code });
        }

        // Compares by the value Vocabulary.PrimaryLanguage gives for the stored language, treated
        // as empty when it gives null, so a null current selects the automatic item.
        var primary = Vocabulary.PrimaryLanguage(current) ?? "";
        // A stored language that is not in DictationLanguages gets an item of its own, appended
        // last, so the box can still show it as selected.
        if (primary.Length > 0 && !((IList<string>)DictationLanguages).Contains(primary))
        {
            box.Items.Add(new ComboBoxItem { Content = Vocabulary.LanguageName(primary), Tag = primary });
        }

        // The loop does not stop at a match, so with equal tags the last matching item is the one
        // selected. If nothing matches, nothing is selected.
        for (var i = 0; i < box.Items.Count; i++)
        {
            if (box.Items[i] is ComboBoxItem { Tag: not null } item && item.Tag as string == primary)
            {
                box.SelectedIndex = i;
            }
        }

        // The handler is attached after the first selection is set, so opening the tab does not
        // write the language back.
        box.SelectionChanged += (_, _) =>
        {
            // A selection with no string Tag, such as a cleared selection, writes nothing.
            if (box.SelectedItem is not ComboBoxItem { Tag: string tag })
            {
                return;
            }

            var language = tag.Length == 0 ? null : tag;
            if (_w.Store.Read(s => s.Everywhere.DictationLanguage) != language)
            {
                _w.Store.Update(s => s.Everywhere.DictationLanguage = language);
            }
        };
        return Ui.Column(4,
            Ui.Text("Language", "strong"),
            box,
            Ui.Wrap(
                "A fixed language helps a small model; automatic suits a model that tells "
                    + "languages apart.",
                "muted", "small"));
    }

    private Control CheckCard(EverywhereSettings settings, FeatureStatus status)
    {
        var card = Ui.Column(10);
        card.Children.Add(FeatureHead(
            "The check",
            "Select text anywhere and press the hotkey. Your own model does one action on it, and "
                + "the answer shows next to your cursor.",
            settings.CheckOn,
            EverywhereFeature.Check,
            "EverywhereCheckSwitch",
            on => _w.Store.Update(s =>
            {
                s.Everywhere.CheckOn = on;
                if (on)
                {
                    s.Everywhere.CheckExplained = true;
                }
            }),
            settings.CheckExplained));
        // The same explanation flow as dictation, keyed on the check feature.
        if (_explaining.Contains(EverywhereFeature.Check))
        {
            card.Children.Add(Explanation(
                EverywhereFeature.Check,
                CheckExplained,
                "EverywhereCheck"));
        }

        // With the check off, the status, hotkey and actions are hidden.
        if (!settings.CheckOn)
        {
            return card;
        }

        card.Children.Add(StatusLine(status, settings.CheckHotkey,
            "listening for it in every program", "EverywhereCheckStatus"));
        card.Children.Add(HotkeyRow("Hotkey", settings.CheckHotkey,
            EverywhereFeature.Check, "EverywhereCheckHotkey",
            text => _w.Store.Update(s => s.Everywhere.CheckHotkey = text)));

        card.Children.Add(Ui.Text("What it can do with the text", "strong"));
        card.Children.Add(Ui.Wrap(
            "Each action is a name for a button and an instruction for your model. With one "
                + "action it runs at once; with several, a window shows a button for each, and a "
                + "second press of the hotkey runs the first. The first text model of your route "
                + "that answers does it, never one of your agents.",
            "muted", "small"));

        // Each editor gets its index and the action count, so it can find its entry in the store
        // and disable Remove when only one action is left.
        var actions = settings.Actions;
        for (var i = 0; i < actions.Count; i++)
        {
            card.Children.Add(ActionEditor(i, actions[i], actions.Count));
        }

        card.Children.Add(Ui.Row(
            8,
            Ui.Button("Add an action", "allow", "EverywhereActionAdd", () =>
            {
                // A new action starts with placeholder name and instruction text; Render is needed
                // so its editor appears.
                _w.Store.Update(s => s.Everywhere.Actions.Add(new CheckAction
                {
                    Name = "New action",
                    Prompt = "Describe what the model should do with the text.",
                }));
                Render();
            }, "small"),
            Ui.Button("Use the wallet's two actions", "deny", "EverywhereActionsReset", () =>
            {
                // Replaces the whole list with EverywhereSettings.DefaultActions(), discarding any
                // edited actions.
                _w.Store.Update(s => s.Everywhere.Actions = EverywhereSettings.DefaultActions());
                Render();
            }, "small")));
        card.Children.Add(Ui.Wrap(
            "The text goes only to your own model. It is never logged. A selection of up to "
                + Number(20000) + " characters is taken. A terminal window is not read: "
                + "Ctrl+C there would stop the program running in it.",
            "muted", "small"));
        return card;
    }

    /// <summary>One action's name, instruction and removal.</summary>
    private Control ActionEditor(int index, CheckAction action, int count)
    {
        // The editor's index is captured by every handler below, so after a removal the tab must
        // be re-rendered for the indices to match the store again.
        var name = new TextBox { Text = action.Name, MaxLength = 60, Watermark = "Name on the button" };
        AutomationProperties.SetAutomationId(name, "EverywhereAction-" + index + "-Name");
        AutomationProperties.SetName(name, "Name of action " + (index + 1));
        var prompt = new TextBox
        {
            Text = action.Prompt,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MinHeight = 70,
            MaxLength = 4000,
            Watermark = "What the model should do with the text",
        };
        prompt.Classes.Add("small");
        AutomationProperties.SetAutomationId(prompt, "EverywhereAction-" + index + "-Prompt");
        AutomationProperties.SetName(prompt, "Instruction of action " + (index + 1));
        // The value passed for comparison is read from the store at change time. It is empty when
        // the index is past the end of the list, and SetAction then skips writes that would change
        // nothing.
        name.TextChanged += (_, _) => SetAction(index, e => e.Name = name.Text ?? "",
            _w.Store.Read(s => index < s.Everywhere.Actions.Count ? s.Everywhere.Actions[index].Name : ""), name.Text);
        prompt.TextChanged += (_, _) => SetAction(index, e => e.Prompt = prompt.Text ?? "",
            _w.Store.Read(s => index < s.Everywhere.Actions.Count ? s.Everywhere.Actions[index].Prompt : ""), prompt.Text);
        var remove = Ui.Button("Remove", "deny", "EverywhereActionRemove-" + index, () =>
        {
            _w.Store.Update(s =>
            {
                // The index may no longer exist if the list changed since this editor was built,
                // so removal is bounded by the current count.
                if (index < s.Everywhere.Actions.Count)
                {
                    s.Everywhere.Actions.RemoveAt(index);
                }
            });
            Render();
        }, "small");
        // Removal is disabled when there is only one action, so the list is never emptied from
        // this editor.
        remove.IsEnabled = count > 1;
        return Ui.Box("row",
            Ui.Column(6, Ui.Columns("*,Auto", name, remove), prompt));
    }

    private void SetAction(int index, Action<CheckAction> change, string before, string? after)
    {
        // Null text counts as empty. There is no write when the text equals the value the store
        // holds now.
        if ((after ?? "") == before)
        {
            return;
        }

        // The index is checked again inside the update because the list can be shorter than when
        // the editor was built; out of range, nothing is written.
        _w.Store.Update(s =>
        {
            if (index < s.Everywhere.Actions.Count)
            {
                change(s.Everywhere.Actions[index]);
            }
        });
    }

    /// <summary>The tab's shared note about money and the fallbacks it allows.</summary>
    private Control EverywhereMoneyCard(EverywhereSettings settings)
    {
        var card = Ui.Column(8);
        card.Children.Add(Ui.Wrap(
            "Everywhere uses your own routes and your limits, like a site does. Its calls "
                + "are in Activity under the name Everywhere and count in the wallet's limits for the "
                + "day. It tries the models on this computer or on a home server first. Sound never "
                + "leaves them, and nothing goes to a paid service unless you allow it below.",
            "muted"));
        var free = new CheckBox
        {
            Content = "Let the check use a free demo model (LLM7, OVHcloud) when no model of mine "
                + "answers. These public services may keep the text they are sent: it is not for "
                + "private text",
            IsChecked = settings.AllowFreeCloud,
        };
        AutomationProperties.SetAutomationId(free, "EverywhereAllowFreeCloud");
        free.IsCheckedChanged += (_, _) =>
        {
            // The comparison keeps re-rendered or unchanged checkboxes from writing the same value
            // again.
            if (_w.Store.Read(s => s.Everywhere.AllowFreeCloud) != (free.IsChecked == true))
            {
                _w.Store.Update(s => s.Everywhere.AllowFreeCloud = free.IsChecked == true);
            }
        };
        card.Children.Add(free);
        var allow = new CheckBox
        {
            Content = "Let Everywhere use a paid source when no model of mine answers "
                + "(the wallet asks before each paid call)",
            IsChecked = settings.AllowPaid,
        };
        AutomationProperties.SetAutomationId(allow, "EverywhereAllowPaid");
        allow.IsCheckedChanged += (_, _) =>
        {
            // A click that matches the stored value ends here without a write or a re-render.
            if (_w.Store.Read(s => s.Everywhere.AllowPaid) == (allow.IsChecked == true))
            {
                return;
            }

            // Turning paid use off also clears PaidWithoutAsking in the same update, so a later
            // turn-on starts by asking again.
            _w.Store.Update(s =>
            {
                s.Everywhere.AllowPaid = allow.IsChecked == true;
                if (!s.Everywhere.AllowPaid)
                {
                    s.Everywhere.PaidWithoutAsking = false;
                }
            });
            // Render adds or removes the "do not ask" checkbox, which exists only while paid use
            // is allowed.
            Render();
        };
        card.Children.Add(allow);
        // Built from the snapshot, so this follows AllowPaid as it was at the last render.
        if (settings.AllowPaid)
        {
            var quiet = new CheckBox
            {
                Content = "Do not ask before each paid call (still within the limits of the day)",
                IsChecked = settings.PaidWithoutAsking,
            };
            AutomationProperties.SetAutomationId(quiet, "EverywherePaidWithoutAsking");
            quiet.IsCheckedChanged += (_, _) =>
            {
                if (_w.Store.Read(s => s.Everywhere.PaidWithoutAsking) != (quiet.IsChecked == true))
                {
                    _w.Store.Update(s => s.Everywhere.PaidWithoutAsking = quiet.IsChecked == true);
                }
            };
            card.Children.Add(quiet);
        }

        return card;
    }

    /// <summary>A feature's switch; turning it on the first time explains first.</summary>
    private Control FeatureHead(string title, string text, bool on, EverywhereFeature feature,
        string id, Action<bool> set, bool explained)
    {
        var toggle = new ToggleSwitch
        {
            IsChecked = on,
            OnContent = "On",
            OffContent = "Off",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(toggle, id);
        AutomationProperties.SetName(toggle, title);
        toggle.IsCheckedChanged += (_, _) =>
        {
            var asking = toggle.IsChecked == true;
            // The switch is compared with the stored flag, not the snapshot, so a switch set to
            // the value the store already holds writes nothing.
            if (asking == _w.Store.Read(s => feature == EverywhereFeature.Dictation
                ? s.Everywhere.DictationOn
                : s.Everywhere.CheckOn))
            {
                return;
            }

            // explained comes from the snapshot at render time. Here nothing is written: the
            // re-render rebuilds the switch from the store, where the feature is still off, so the
            // switch shows off while the explanation is shown.
            if (asking && !explained)
            {
                // Ask first, once: what the feature does and where its words go.
                _explaining.Add(feature);
                Render();
                return;
            }

            // Turning off, or turning on once explained, closes any open explanation and writes
            // the new state.
            _explaining.Remove(feature);
            set(asking);
            Render();
        };
        return Ui.Column(
            4,
            Ui.Columns("*,Auto", Ui.Text(title, "h2"), toggle),
            Ui.Wrap(text, "muted"));
    }

    /// <summary>What the feature does, and the turn-on that must be confirmed.</summary>
    private Control Explanation(EverywhereFeature feature, string text, string idPrefix)
    {
        var turnOn = Ui.Button("Turn it on", "allow", idPrefix + "Confirm", () =>
        {
            _explaining.Remove(feature);
            // Confirming writes Explained and On for the chosen feature in one update; any feature
            // other than Dictation is treated as the check.
            _w.Store.Update(s =>
            {
                if (feature == EverywhereFeature.Dictation)
                {
                    s.Everywhere.DictationExplained = true;
                    s.Everywhere.DictationOn = true;
                }
                else
                {
                    s.Everywhere.CheckExplained = true;
                    s.Everywhere.CheckOn = true;
                }
            });
            Render();
        }, "small");
        // Cancelling changes nothing in the store, so the switch stays off and the next flip on
        // shows the explanation again.
        var cancel = Ui.Button("Not now", "deny", idPrefix + "Cancel", () =>
        {
            _explaining.Remove(feature);
            Render();
        }, "small");
        var explanation = Ui.Wrap(text, "wrap");
        AutomationProperties.SetAutomationId(explanation, idPrefix + "Explanation");
        return Ui.Box(
            "row",
            Ui.Column(8, Ui.Text("Before you turn it on", "strong"), explanation, Ui.Row(8, turnOn, cancel)));
    }

    /// <summary>Whether the feature is listening, and why not if it is not.</summary>
    private Control StatusLine(FeatureStatus status, string hotkey, string listening, string id)
    {
        // Any state other than On or Problem is shown as starting. A Problem state with no message
        // falls back to a fixed text.
        var (message, tone) = status.State switch
        {
            FeatureState.On => (hotkey + ": " + listening + ".", "muted"),
            FeatureState.Problem => (status.Message ?? "The hotkey cannot be used.", "strong"),
            _ => ("Starting…", "muted"),
        };
        // tone is a style class: muted while listening or starting, strong for a problem.
        var line = Ui.Wrap(message, tone, "small");
        AutomationProperties.SetAutomationId(line, id);
        // The automation name carries the message text itself.
        AutomationProperties.SetName(line, message);
        return line;
    }

    /// <summary>
    /// One feature's hotkey: pressed or typed. The hotkey is saved the moment
    /// it is valid.
    /// </summary>
    private Control HotkeyRow(string label, string current, EverywhereFeature feature,
        string id, Action<string> save)
    {
        var box = new TextBox { Text = current, Width = 220, MinWidth = 220 };
        AutomationProperties.SetAutomationId(box, id);
        AutomationProperties.SetName(box, label + " of " + (feature == EverywhereFeature.Dictation
            ? "dictation"
            : "the check"));
        var message = Ui.Wrap("", "muted", "small");
        AutomationProperties.SetAutomationId(message, id + "Message");
        var capturing = false;
        // The other feature's hotkey is read once, when the row is built, and every validation in
        // this row uses that value.
        var other = _w.Store.Read(s => feature == EverywhereFeature.Dictation
            ? s.Everywhere.CheckHotkey
            : s.Everywhere.DictationHotkey);

        // Used both for captured key presses and for text confirmed with Enter; either way the
        // text is first written into the box so it shows what was checked.
        void Validate(string? text)
        {
            box.Text = text;
            // Null text is validated as empty; the feature, the other hotkey and _w.HotkeyProbe go
            // to HotkeyRules.Validate with it.
            var check = HotkeyRules.Validate(text ?? "", feature, other, _w.HotkeyProbe);
            // A hotkey means it is accepted. It is saved at once, written the wallet's way
            // ("Shift+Ctrl+k" as "Ctrl+Shift+K"), without a separate save step.
            if (check.Hotkey is { } hotkey)
            {
                save(hotkey.ToString());
                message.Text = "Saved: " + hotkey + ".";
                // The message swaps between the muted and strong classes so only one tone applies
                // at a time.
                message.Classes.Remove("strong");
                message.Classes.Add("muted");
            }
            else
            {
                message.Text = check.Problem;
                message.Classes.Remove("muted");
                message.Classes.Add("strong");
            }
        }

        // Capturing clears the box and switches the key handler below from ignoring keys to
        // recording the next combination.
        var capture = Ui.Button("Press the keys", "deny", id + "Capture", () =>
        {
            capturing = true;
            box.Text = "";
            message.Text = "Now press the keys; Esc leaves the field as it was.";
        }, "small");
        // Registered for the tunnel phase, so it runs before the TextBox handles the key. Marking
        // the key handled keeps a captured key from also being typed into the field.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (!capturing)
            {
                return;
            }

            e.Handled = true;
            // Modifiers pressed alone yield no name and capture continues. Letters become
            // capitals, the digit row drops the leading D of its name (Key.D7 becomes "7"), F1 to
            // F12 keep their names, and Escape becomes "Esc".
            var key = e.KeySymbol switch
            {
                "Control" or "Shift" or "Alt" or "Meta" => (string?)null,
                _ => e.Key switch
                {
                    Key.Escape => "Esc",
                    Key.Space => "Space",
                    >= Key.A and <= Key.Z => ((char)('A' + (e.Key - Key.A))).ToString(),
                    >= Key.D0 and <= Key.D9 => e.Key.ToString()[1..],
                    >= Key.F1 and <= Key.F12 => e.Key.ToString(),
                    _ => null,
                },
            };
            if (key == null)
            {
                return; // a modifier alone, or a key with no name on it
            }

            // Capture ends at the first key that has a name, and that key completes the
            // combination.
            capturing = false;
            // Modifiers are written in a fixed order, Ctrl then Alt then Shift, whatever order
            // they were pressed in. Holding Shift and Ctrl and pressing K gives "Ctrl+Shift+K";
            // the Meta modifier is not added.
            var parts = new List<string>();
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                parts.Add("Ctrl");
            }

            if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                parts.Add("Alt");
            }

            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                parts.Add("Shift");
            }

            parts.Add(key);
            Validate(string.Join('+', parts));
        }, RoutingStrategies.Tunnel);
        // Leaving the field cancels a capture in progress, so later key presses are typed
        // normally.
        box.LostFocus += (_, _) => capturing = false;
        // Typed text is checked only on Enter and only outside a capture; Enter is marked handled
        // so it is not entered into the field.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !capturing)
            {
                e.Handled = true;
                Validate(box.Text);
            }
        };
        return Ui.Column(
            4,
            Ui.Text(label, "strong"),
            Ui.Row(8, box, capture),
            message);
    }
}
