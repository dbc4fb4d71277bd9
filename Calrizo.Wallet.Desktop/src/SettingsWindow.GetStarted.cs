/*
 * Builds the settings window's "Get started" card, which has three ways to add a first text model:
 * a model program found on this computer, an OpenRouter browser sign-in followed by a ticked pick
 * of free models, and a public demo model. Each section is rebuilt from window fields every time
 * it is built, and each button handler changes those fields, calls the registry and then calls
 * Render. The local search and the sign-in finish asynchronously, so a scan number and a check on
 * the sign-in object decide whether a late result may still change the fields. KeyName is
 * separate: it turns an Avalonia key into the name used in a saved OS key string.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Desktop;

internal sealed partial class SettingsWindow : Window
{
    /// <summary>Avalonia's key name as the saved OS key string carries it; absent for keys the OS string codes do not compose.</summary>
    internal static string? KeyName(Key key)
    {
        // Letters assume Key.A to Key.Z are consecutive in the enum, so the offset from Key.A
        // picks the letter; for example Key.C is two past Key.A and gives "C".
        if (key >= Key.A && key <= Key.Z)
        {
            return ((char)('A' + (key - Key.A))).ToString();
        }

        // Avalonia names the digit keys D0..D9; the OS key string reads the
        // ordinary way, the digit itself.
        if (key >= Key.D0 && key <= Key.D9)
        {
            return ((char)('0' + (key - Key.D0))).ToString();
        }

        // The offset from F1 plus one gives the number: Key.F1 gives "F1" and Key.F12, eleven past
        // F1, gives "F12".
        if (key >= Key.F1 && key <= Key.F24)
        {
            return $"F{key - Key.F1 + 1}";
        }

        // Each remaining named key maps to a fixed word; for example OemPlus gives "Equals" and
        // OemQuestion gives "Slash". Any key not listed, such as a modifier or a numpad key,
        // returns null.
        return key switch
        {
            Key.Space => "Space", Key.Enter => "Enter", Key.Tab => "Tab",
            Key.Back => "Backspace", Key.Insert => "Insert", Key.Delete => "Delete",
            Key.Home => "Home", Key.End => "End", Key.PageUp => "PageUp",
            Key.PageDown => "PageDown", Key.Up => "Up", Key.Down => "Down",
            Key.Left => "Left", Key.Right => "Right",
            Key.OemTilde => "Grave", Key.OemMinus => "Minus", Key.OemPlus => "Equals", Key.OemComma => "Comma",
            Key.OemPeriod => "Period", Key.OemQuestion => "Slash", Key.OemSemicolon => "Semicolon",
            Key.OemQuotes => "Quote", Key.OemOpenBrackets => "OpenBracket",
            Key.OemCloseBrackets => "CloseBracket", Key.OemPipe => "Backslash",
            Key.Pause => "Pause", Key.PrintScreen => "PrintScreen", Key.Scroll => "ScrollLock",
            _ => null
        };
    }

    /// <summary>The wallet's first find, or its second after site setup came back without an AI (sites: AI absent).</summary>
    private Control GetStartedCard(bool sites)
    {
        StackPanel content = new() { Spacing = 10 };
        content.Children.Add(Ui.Row(8, Ui.Text("Get started", "h2"), Ui.Chip("free", "outline")));
        // The sites flag changes only this opening sentence; the three sections below are the same
        // either way.
        content.Children.Add(Ui.Wrap(sites
            ? "The wallet has no text model yet, so every site hears “AI unavailable”. Three ways to a first answer, all free:"
            : "Three ways to a first answer, all free. Anything added here behaves exactly like a model from Add a model.",
            "muted"));
        content.Children.Add(LocalSection());
        content.Children.Add(OpenRouterSection());
        content.Children.Add(DemoSection());
        // The error comes only from a failed local search, and the note comes from the sign-in and
        // add actions; both show under all three sections.
        if (_getStartedError is not null)
        {
            content.Children.Add(Ui.Wrap(_getStartedError, "small"));
        }

        if (_getStartedNote is not null)
        {
            content.Children.Add(Ui.Wrap(_getStartedNote, "small"));
        }

        return Ui.Box("card", content);
    }

    /// <summary>Find model programs on this computer (it asks nothing of anyone or costs anyone anything).</summary>
    private Control LocalSection()
    {
        StackPanel column = new() { Spacing = 6 };
        column.Children.Add(Ui.Text("1 · A model on this computer", "strong"));
        // No runtime list means no search result has arrived yet. The scanning flag stops every
        // Render during the wait from starting another search.
        if (_getStartedRuntimes is null)
        {
            if (!_getStartedScanning)
            {
                StartGetStartedScan();
            }

            column.Children.Add(Ui.Wrap("Looking for model programs on this computer (LM Studio, Ollama, the Llama app)…", "muted", "small"));
            return column;
        }

        WalletSettings settings = _w.Store.Snapshot();
        // The registry's runtime records are copied into RuntimeInfo values and passed to
        // GetStarted.Local together with the sources already saved.
        IReadOnlyList<LocalModelOffer> offers = GetStarted.Local(_getStartedRuntimes.Select(r =>
            new RuntimeInfo(r.Kind, r.Endpoint, r.Running, r.Models)).ToList(), settings.Sources);
        if (offers.Count == 0)
        {
            // With no offers, the text depends on whether any program was running, and the Llama
            // link appears only when none was.
            bool any = _getStartedRuntimes.Any(r => r.Running);
            column.Children.Add(Ui.Wrap(any
                ? "A program answers on this computer but offers no model you do not have yet."
                : "No model program answered on this computer (LM Studio, Ollama, the Llama app). " +
                  "Load a model in one — or get Llama, free and open source.", "muted", "small"));
            if (!any)
            {
                column.Children.Add(Ui.Link("Get Llama", "GetStartedLlama", OpenLlamaPage));
            }

            return column;
        }

        foreach (LocalModelOffer offer in offers)
        {
            // The state reads "running" when the offer cannot tell whether its model is loaded,
            // and "in memory" or "on disk" when it can.
            string state = offer.LoadedKnown ? (offer.Loaded ? "in memory" : "on disk") : "running";
            string name = offer.ModelName is null ? offer.Model : $"{offer.ModelName} ({offer.Model})";
            // Bytes are divided by 1e9 and shown with at most one decimal, using the invariant
            // culture so the decimal point is always a dot; for example 4,370,000,000 bytes shows
            // as " · 4.4 GB".
            string size = offer.SizeBytes is long bytes
                ? " · " + (bytes / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + " GB"
                : "";
            Button add = Ui.Button("Add", "allow", "GetStartedAdd-" + SafeId(offer.Model),
                () => AddLocalModel(offer), "small");
            // Every button in the list reads "Add", so the accessible name adds the model and the
            // runtime to tell them apart.
            AutomationProperties.SetName(add, "Add " + name + " from " + offer.RuntimeName);
            TextBlock runtime = Ui.Text(offer.RuntimeName, "mono");
            runtime.VerticalAlignment = VerticalAlignment.Center;
            TextBlock title = Ui.Text(name, "strong");
            title.VerticalAlignment = VerticalAlignment.Center;
            TextBlock detail = Ui.Text(state + size, "muted", "small");
            detail.VerticalAlignment = VerticalAlignment.Center;
            column.Children.Add(Ui.Columns("*,Auto",
                Ui.Row(8, runtime, title, detail),
                add));
        }

        return column;
    }

    /// <summary>
    /// One search for model programs on this computer, through the registry.
    /// A newer search supersedes an older late answer.
    /// </summary>
    private async void StartGetStartedScan()
    {
        // The flag is set before the await so that LocalSection, which runs during the wait, does
        // not start a second search.
        _getStartedScanning = true;
        // The number is captured so the code after the await can tell whether a newer search has
        // started since.
        int number = ++_getStartedScanNumber;
        try
        {
            IReadOnlyList<RegistryRuntimeInfo> runtimes = await _w.Registry.ListRuntimesAsync();
            // A result is dropped when a newer search has started or when a runtime list is
            // already in place.
            if (number != _getStartedScanNumber || _getStartedRuntimes is not null)
            {
                return;
            }

            _getStartedRuntimes = runtimes.ToList();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure from an outdated search is dropped in the same way. Otherwise the empty
            // list set below makes LocalSection show its "no program answered" text instead of
            // searching again.
            if (number != _getStartedScanNumber)
            {
                return;
            }

            _getStartedError = "The search on this computer failed: " + ex.Message;
            _getStartedRuntimes = new List<RegistryRuntimeInfo>();
        }
        finally
        {
            // This also runs on the early returns above, which leave the method without reaching
            // Render.
            _getStartedScanning = false;
        }

        Render();
    }

    /// <summary>Add a found program's model: the computer's own address, runs nothing remote.</summary>
    private void AddLocalModel(LocalModelOffer offer)
    {
        // Only the text.generate capability is given, with the offer's own kind, model and
        // endpoint. The trailing string is the same one every AddSource call in this window
        // passes.
        RegistryOperationResult result = _w.Registry.AddSource(new SourceDraft(
            offer.Kind, offer.Model, offer.Endpoint, new[] { "text.generate" }, null, null, null),
            "you in the window");
        _getStartedNote = result.Ok
            ? "Added " + (offer.ModelName ?? offer.Model) + " — it is on My models now."
            : "Could not add " + offer.Model + ": " + result.Message;
        Render();
    }

    /// <summary>OpenRouter: one free browser sign-in, then a ticked selection of its free models.</summary>
    private Control OpenRouterSection()
    {
        StackPanel column = new() { Spacing = 6 };
        column.Children.Add(Ui.Text("2 · Sign in with OpenRouter (a free account)", "strong"));
        // Whether a key is saved comes from the registry's source with OpenRouterSource.SourceId,
        // and is false when that source is absent.
        bool hasKey = _w.Registry.ListSources().FirstOrDefault(o => o.Id == OpenRouterSource.SourceId)?.HasApiKey ?? false;
        // While a sign-in is pending, this section shows only the waiting text and the cancel
        // button.
        if (_signIn is not null)
        {
            // A cancel ends the wait.
            column.Children.Add(Ui.Wrap("Waiting for OpenRouter in your browser… finish the sign-in there, or cancel here. The wallet listens on this computer only.", "muted", "small"));
            column.Children.Add(Ui.Button("Cancel the sign-in", "deny", "GetStartedSignInCancel", CancelSignIn, "small"));
            return column;
        }

        // The picks show only after a sign-in that completed in this window and yielded at least
        // one model. After AddPickedModels clears them, the section falls back to the branch
        // below.
        if (_signedIn && _freePicks is { Count: > 0 })
        {
            column.Children.Add(Ui.Wrap("Your OpenRouter key is saved (it is never shown again). These free models answer with it at no cost, rate-limited; untick what you do not want:", "muted", "small"));
            foreach (CatalogModel model in _freePicks)
            {
                CheckBox tick = new() { IsChecked = _freeTicked.Contains(model.Id) };
                AutomationProperties.SetAutomationId(tick, "GetStartedPick-" + SafeId(model.Id));
                // The id is copied to a local so that each handler captures its own model.
                string id = model.Id;
                // Ticks are recorded in _freeTicked because every Render builds new checkboxes and
                // reads their starting state from that set.
                tick.IsCheckedChanged += (_, __) =>
                {
                    if (tick.IsChecked == true)
                    {
                        _freeTicked.Add(id);
                    }
                    else
                    {
                        _freeTicked.Remove(id);
                    }
                };
                TextBlock title = Ui.Text(model.Name, "strong");
                title.VerticalAlignment = VerticalAlignment.Center;
                // The "N0" format with the invariant culture groups thousands with commas; for
                // example 131072 shows as "131,072 tokens context".
                TextBlock detail = Ui.Text(model.Id + " · " + model.ContextLength.ToString("N0", CultureInfo.InvariantCulture) + " tokens context", "muted", "small");
                detail.VerticalAlignment = VerticalAlignment.Center;
                column.Children.Add(Ui.Row(8, tick, title, detail));
            }

            column.Children.Add(Ui.Button("Add the ticked models", "allow", "GetStartedAddPicks", AddPickedModels, "small"));
        }
        else
        {
            column.Children.Add(Ui.Wrap(hasKey
                ? "Your OpenRouter key is saved. More of OpenRouter's free models can be added any time with Add a model."
                : "Hundreds of models behind one key, and some of them cost nothing. The sign-in happens in your browser; the key comes back to the wallet and is never shown again.", "muted", "small"));
            // The sign-in button is offered only when no key is saved.
            if (!hasKey)
            {
                column.Children.Add(Ui.Button("Sign in with OpenRouter", "allow", "GetStartedSignIn", StartSignIn, "small"));
            }
        }

        return column;
    }

    /// <summary>Start the browser sign-in, listening on this computer only.</summary>
    private void StartSignIn()
    {
        try
        {
            // Cleared first: OpenBrowser notes the address here when the browser cannot open.
            _getStartedNote = null;
            // OpenRouterAuth.Start is given OpenBrowser to open the address. Render runs before
            // the wait so the section shows its waiting state, and the returned task is discarded
            // because FinishSignInAsync catches its own failures.
            _signIn = OpenRouterAuth.Start(_w.Http, OpenBrowser);
            Render();
            _ = FinishSignInAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // If Start throws, no sign-in is left pending, so the section offers the sign-in
            // button again.
            _signIn = null;
            _getStartedNote = "The sign-in could not start: " + ex.Message;
            Render();
        }
    }

    /// <summary>Wait for the browser's key, store it, and pick its free models.</summary>
    private async Task FinishSignInAsync()
    {
        // The attempt is captured so the finally block disposes this attempt even if _signIn has
        // since been cancelled or replaced.
        OpenRouterAuth? auth = _signIn;
        try
        {
            string key = await auth!.WaitAsync();
            // Only a store that took the key counts as a sign-in.
            RegistryOperationResult stored = await _w.Registry.SetApiKeyAsync(
                OpenRouterSource.SourceId, key, "you in the window");
            if (!stored.Ok)
            {
                // Throwing sends a refused store to the catch below, so its message appears in the
                // note and no sign-in is recorded.
                throw new InvalidOperationException(stored.Message);
            }

            _signedIn = true;
            // The models already on the window, as gathered by OpenRouterModelsAlready, go to Pick
            // along with the catalog and a count of 3.
            _freePicks = OpenRouterFreeModels.Pick(_w.Sources.Catalog,
                OpenRouterModelsAlready(), 3);
            // Every picked model starts ticked.
            _freeTicked.Clear();
            foreach (CatalogModel model in _freePicks)
            {
                _freeTicked.Add(model.Id);
            }

            _getStartedNote = null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A timeout gets its own message; any other failure shows its exception message.
            _getStartedNote = ex is TimeoutException
                ? "The OpenRouter sign-in timed out: nothing was received and nothing was sent. You can try again."
                : "The OpenRouter sign-in did not go through: " + ex.Message;
        }
        finally
        {
            auth!.Dispose();
            // _signIn is cleared only if it still holds this attempt, so a sign-in started after a
            // cancel keeps its own pending state.
            if (ReferenceEquals(_signIn, auth))
            {
                _signIn = null;
            }
        }

        Render();
    }

    /// <summary>Stop waiting for a sign-in that has not come; nothing is stored and no key is sent.</summary>
    private void CancelSignIn()
    {
        // The pending attempt is disposed and dropped, so the section returns to its sign-in
        // button on the next Render.
        _signIn?.Dispose();
        _signIn = null;
        _getStartedNote = "The sign-in was cancelled; nothing was stored.";
        Render();
    }

    /// <summary>Open the sign-in address in the default browser; when that fails, show the address instead.</summary>
    private void OpenBrowser(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the address with its default handler.
            // Process.Start can return null, so the result is disposed only when one is returned.
            ProcessStartInfo start = new(url) { UseShellExecute = true };
            Process.Start(start)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            // This note is why StartSignIn clears the note before starting: an earlier message
            // must not hide the address.
            _getStartedNote = "Could not open the browser. Open this address yourself: " + url;
        }
    }

    /// <summary>The OpenRouter models the window already has (any service) — never offered twice.</summary>
    private IReadOnlyList<string> OpenRouterModelsAlready() =>
        _w.Store.Snapshot().Sources
            .Where(s => string.Equals(s.Kind, "openrouter", StringComparison.OrdinalIgnoreCase) && s.Model is not null)
            .Select(s => s.Model!).ToList();

    /// <summary>Add the ticked free models, each through the registry; a bad one is named, not fatal.</summary>
    private void AddPickedModels()
    {
        int added = 0;
        string? problem = null;
        // Null picks count as an empty list, so the loop adds nothing.
        foreach (CatalogModel model in _freePicks ?? Array.Empty<CatalogModel>())
        {
            if (!_freeTicked.Contains(model.Id))
            {
                continue;
            }

            // Each model is added with the fixed OpenRouter API address and only the text.generate
            // capability.
            RegistryOperationResult result = _w.Registry.AddSource(new SourceDraft(
                "openrouter", model.Id,
                "https://openrouter.ai/api/v1", new[] { "text.generate" }, null, null, null),
                "you in the window");
            if (result.Ok)
            {
                added++;
            }
            else
            {
                // Only the first failure is kept for the note; later ones are still counted as not
                // added.
                problem ??= model.Id + ": " + result.Message;
            }
        }

        // Clearing the picks ends the pick list whatever the outcome, so the section falls back to
        // its saved-key text.
        _freePicks = null;
        _freeTicked.Clear();
        // For example, two models added and one refused give "Added 2 free models; " followed by
        // the refused id and its message; with nothing added the text starts "No free model was
        // added".
        _getStartedNote = added == 0
            ? "No free model was added" + (problem is null ? "." : ": " + problem)
            : "Added " + added.ToString(CultureInfo.InvariantCulture) +
              (added == 1 ? " free model" : " free models") + (problem is null ? "." : "; " + problem);
        Render();
    }

    /// <summary>The public demo: preset rows with their unmissable disclosure.</summary>
    private Control DemoSection()
    {
        StackPanel column = new() { Spacing = 6 };
        WalletSettings settings = _w.Store.Snapshot();
        column.Children.Add(Ui.Text("3 · Free demo models, no sign-up", "strong"));
        column.Children.Add(Ui.Wrap("A public service answers with no key at all. Not private: it may keep what you send; it is slow and limited.", "muted", "small"));
        foreach (ApiService preset in GetStarted.DemoPresets)
        {
            string model = GetStarted.DemoModel(preset.Id);
            // A preset counts as added when a saved source has the same service, compared without
            // regard to case, and the same model. It then shows an "added" chip and no button.
            bool added = settings.Sources.Any(s =>
                string.Equals(s.Service, preset.Id, StringComparison.OrdinalIgnoreCase) && s.Model == model);
            if (added)
            {
                column.Children.Add(Ui.Row(8, Ui.Text(preset.Name, "strong"), Ui.Text(model, "mono"), Ui.Chip("added", "outline")));
                continue;
            }

            // _demoConfirm holds the id of at most one preset. Its Add button sets the id, this
            // confirmation replaces that preset's row, and No clears the id again.
            if (_demoConfirm == preset.Id)
            {
                StackPanel ask = new() { Spacing = 6 };
                ask.Children.Add(Ui.Wrap("A free demo model answers on a public service, with no key and no sign-up: " +
                    "that service may keep what you send, it is slow and limited, and it is not for private text. " +
                    "It answers only when none of your own models does, and never for a site that asks for local-only " +
                    "privacy. Add it?", "small"));
                ask.Children.Add(Ui.Row(8,
                    Ui.Button("Add it", "deny", "GetStartedDemoConfirm-" + preset.Id, () => AddDemo(preset), "small"),
                    Ui.Button("No", "deny", "GetStartedDemoCancel-" + preset.Id,
                        () => { _demoConfirm = null; Render(); }, "small")));
                column.Children.Add(Ui.Box("field", ask));
            }
            else
            {
                Button add = Ui.Button("Add", "deny", "GetStartedDemoAdd-" + preset.Id, () => { _demoConfirm = preset.Id; Render(); }, "small");
                AutomationProperties.SetName(add, "Add the free demo model of " + preset.Name);
                TextBlock title = Ui.Text(preset.Name, "strong");
                title.VerticalAlignment = VerticalAlignment.Center;
                // The right margin keeps the name apart from the detail when both fit on one line.
                title.Margin = new Thickness(0, 0, 8, 0);
                TextBlock detail = Ui.Text(model + " · a few requests a minute", "muted", "small");
                detail.VerticalAlignment = VerticalAlignment.Center;
                // The detail goes under the name where both do not fit beside the button.
                column.Children.Add(Ui.Columns("*,Auto",
                    new WrapPanel { Children = { title, detail } },
                    add));
            }
        }

        return column;
    }

    /// <summary>Add the preset demo model, never offered to a site on its own.</summary>
    private void AddDemo(ApiService preset)
    {
        // The confirmation is closed first, whether or not the add succeeds.
        _demoConfirm = null;
        // The demo is added with kind "api", no endpoint and the preset's id as its service.
        RegistryOperationResult result = _w.Registry.AddSource(new SourceDraft(
            "api", GetStarted.DemoModel(preset.Id),
            null, new[] { "text.generate" }, null, null, preset.Id), "you in the window");
        if (result.Ok)
        {
            // The demo is added from the window with its extra confirmation,
            // so it must never be ticked on offer to some site.
            _w.Store.Update(settings =>
            {
                // The new source is looked up by the id the registry returned; if it is not found,
                // the update changes nothing.
                SourceSetting? added = settings.Source(result.Id);
                if (added is not null)
                {
                    added.Offer = false;
                }
            });
            _getStartedNote = "The demo model is on My models. It answers for free when " +
                "none of your own models does; you can also tick it for a site in the site's window.";
        }
        else
        {
            _getStartedNote = "Could not add the demo model: " + result.Message;
        }

        Render();
    }
}
