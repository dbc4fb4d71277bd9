/*
 * Registers a model source, either a program running on this PC or a model behind an API key, or
 * edits an existing one, then tests it and saves it. Render throws the body away and rebuilds it
 * after nearly every state change. The input controls are long-lived fields, so their text, ticks
 * and selection survive each rebuild, while flags such as _local, _tested and _scanning decide
 * which step is drawn. Local choices come from a runtime scan started when the window opens; API
 * choices come from the OpenRouter catalogue or from a list fetched from the provider with the
 * key. Save is enabled only after a passing Test, and editing the model, key, address, languages,
 * skill or provider clears that pass.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;
using System.Diagnostics;
using System.Globalization;
using Calrizo.Wallet.Sources;
using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Desktop;

/// <summary>Adding a model on one screen: where it is, and what it does.</summary>
internal sealed class AddModelWindow : Window
{
    /// <summary>
    /// Serves as the provider tag, the source kind and the default provider. FillPicker also uses
    /// it as the prefix of catalogue source ids ("openrouter:" plus the model id) to mark models
    /// already added.
    /// </summary>
    const string OpenRouterId = "openrouter";
    readonly WalletServices _w;
    /// <summary>
    /// Null while adding. When set, Test checks the stored source by this id and Save calls
    /// UpdateSource instead of AddSource.
    /// </summary>
    readonly string? _editingId;
    /// <summary>
    /// Render clears and refills this panel. The constructor keeps its width equal to the scroll
    /// viewer's inner width.
    /// </summary>
    readonly StackPanel _body = new() { Spacing = 13 };
    readonly TextBlock _result = Ui.Wrap("", "muted");
    readonly TextBox _model = new() { Watermark = "model id", MinWidth = 300 };
    readonly TextBox _endpoint = new() { Watermark = "http://127.0.0.1:1234/v1", MinWidth = 300 };
    readonly TextBox _label = new() { Watermark = "optional friendly name", MinWidth = 300 };
    readonly TextBox _knownAs = new() { Watermark = "optional, for example google/gemma-3-1b-it", MinWidth = 300 };
    readonly CanDoEditor _canDo;
    readonly TextBox _languages = new() { Watermark = "optional, for example ru, en", MinWidth = 300 };
    /// <summary>
    /// The pasted key is masked. It is cleared after every save attempt and whenever the provider
    /// changes.
    /// </summary>
    readonly TextBox _key = new() { PasswordChar = '•', Watermark = "paste the key here; it is never shown again", MinWidth = 360 };
    readonly ComboBox _skill = new() { MinWidth = 230 };
    readonly ComboBox _runtime = new() { MinWidth = 300 };
    readonly ComboBox _runtimeModel = new() { MinWidth = 300 };
    readonly ComboBox _provider = new() { MinWidth = 300 };
    /// <summary>
    /// _search filters the chosen runtime's models in PopulateModels; _filter filters the ticked
    /// API model list in FillPicker.
    /// </summary>
    readonly TextBox _search = new() { Watermark = "Search models", MinWidth = 300 };
    readonly TextBox _filter = new() { Watermark = "Search models", MinWidth = 300 };
    readonly StackPanel _picker = new() { Spacing = 5 };
    readonly TextBlock _picked = Ui.Wrap("", "muted", "small");
    /// <summary>
    /// Holds the ids ticked in the picker, compared ordinally. It outlives Render but is emptied
    /// when the provider changes.
    /// </summary>
    readonly HashSet<string> _chosen = new(StringComparer.Ordinal);
    /// <summary>
    /// Before any scan, the three known runtimes are listed as not running with no models, so the
    /// runtime box is not empty at first. Each scan replaces this list, and a timed-out scan
    /// empties it.
    /// </summary>
    List<RegistryRuntimeInfo> _runtimes =
    [
        new("lmstudio", "http://127.0.0.1:1234/v1", false, Array.Empty<RuntimeModel>()),
        new("ollama", "http://127.0.0.1:11434", false, Array.Empty<RuntimeModel>()),
        new("openai-compatible", LocalRuntimes.LlamaEndpoint, false, Array.Empty<RuntimeModel>())
    ];
    readonly Button _test, _save;
    readonly TextBlock _suggestion = Ui.Wrap("", "muted", "small");
    /// <summary>
    /// Model ids listed by the selected non-OpenRouter provider. It stays empty until
    /// FetchServiceModels succeeds.
    /// </summary>
    List<string> _serviceModels = [];
    CatalogFilter _catalogFilter;
    /// <summary>
    /// True draws the On this PC step. LoadExisting sets it false for an edited openrouter or api
    /// source.
    /// </summary>
    bool _local = true;
    /// <summary>
    /// Set only by a passing Test. UpdateButtons keeps Save disabled while it is false.
    /// </summary>
    bool _tested;
    /// <summary>
    /// Stops a second scan from starting while one runs, and the Scan button reads Scanning…
    /// meanwhile.
    /// </summary>
    bool _scanning;
    /// <summary>
    /// Set once a scan has finished or timed out. Only then may the no-runtime card appear.
    /// </summary>
    bool _scanned;
    bool _fetching;
    /// <summary>
    /// When true, the key box is shown even though a key is already saved for the provider.
    /// </summary>
    bool _replaceKey;
    /// <summary>
    /// Each scan takes the next number. A scan result or timeout whose number is no longer current
    /// is dropped.
    /// </summary>
    int _scanNumber;

    public AddModelWindow(WalletServices services, string? sourceId = null)
    {
        _w = services; _editingId = sourceId;
        // Looks up the edited source so the capability editor starts from its inputs and outputs.
        // Both stay null when adding or when the id is not found.
        var existing = sourceId is null ? null : services.Store.Snapshot().Sources.FirstOrDefault(s => s.Id == sourceId);
        // The facts delegate yields the engine's facts about the edited source, or null when
        // adding; the last callback does nothing.
        _canDo = new CanDoEditor(sourceId is null ? "new" : "edit", existing?.Inputs, existing?.Outputs, () => sourceId is null ? null : services.Engine.FactsOfSource(sourceId), () => { });
        _model.Classes.Add("mono"); _endpoint.Classes.Add("mono"); _knownAs.Classes.Add("mono");
        Title = sourceId is null ? "Add a model" : "Edit model source"; Width = 690; Height = 700; MinWidth = 620; MinHeight = 520; Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Icon = Ui.AppIcon;
        MaxHeight = WindowLayout.MaxHeight(this, 520);
        // The skill box holds exactly two entries in this order: index 0 is transcription and
        // index 1 is text generation. LoadExisting, Render and the API step rely on these indexes.
        foreach (var tag in new[] { "audio.transcribe", "text.generate" })
            _skill.Items.Add(new ComboBoxItem { Content = Vocabulary.SkillName(tag), Tag = tag });
        _skill.SelectedIndex = 1; _skill.SelectionChanged += (_, _) => { _tested = false; Render(); };
        // The provider order is OpenRouter, then every ApiServices entry, then "custom". Each
        // item's Tag carries the id that Provider reads.
        _provider.Items.Add(new ComboBoxItem { Content = "OpenRouter · hundreds of models, one key", Tag = OpenRouterId });
        foreach (var hosting in ApiServices.All)
            _provider.Items.Add(new ComboBoxItem { Content = hosting.Name, Tag = hosting.Id });
        _provider.Items.Add(new ComboBoxItem { Content = "Another OpenAI-style service (its own address)", Tag = "custom" });
        _provider.SelectedIndex = 0;
        // A key and a list of model ids belong to one provider, so a switch drops the ticks, the
        // fetched list, the pasted text and the replace flag.
        _provider.SelectionChanged += (_, _) =>
        {
            _tested = false; _chosen.Clear(); _serviceModels = []; _replaceKey = false; _key.Text = "";
            Render();
        };
        _runtime.SelectionChanged += (_, _) => SelectRuntime();
        _runtimeModel.SelectionChanged += (_, _) => SelectRuntimeModel();
        _search.TextChanged += (_, _) => PopulateModels();
        _filter.TextChanged += (_, _) => FillPicker();
        // Typing only invalidates the test and refreshes the buttons; the body is not rebuilt.
        _model.TextChanged += (_, _) => { _tested = false; UpdateButtons(); };
        _key.TextChanged += (_, _) => { _tested = false; UpdateButtons(); };
        _endpoint.TextChanged += (_, _) => { _tested = false; UpdateButtons(); };
        _languages.TextChanged += (_, _) => { _tested = false; UpdateButtons(); };
        _test = Ui.Button("Test", "deny", "SourceTest", Test, "small"); _save = Ui.Button(sourceId is null ? "Add" : "Save changes", "allow", "SourceSave", Save, "small"); _save.IsEnabled = false;
        AutomationProperties.SetName(_test, "Test this model");
        AutomationProperties.SetName(_save, sourceId is null ? "Add this model" : "Save model changes");
        var scroll = new ScrollViewer
        {
            Content = _body, Margin = new(30, 25, 30, 25),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top
        };
        // The body width follows the viewport minus the margins, so wrapped text fits with
        // horizontal scrolling off. For example, a 630-wide viewer gives 630 − 30 − 30 = 570.
        scroll.SizeChanged += (_, _) =>
        {
            if (scroll.Bounds.Width > 0)
                _body.Width = Math.Max(0, scroll.Bounds.Width - scroll.Margin.Left - scroll.Margin.Right);
        };
        var footer = Ui.Row(8, _test, _save);
        footer.Margin = new(30, 0, 30, 25);
        var root = new Grid { RowDefinitions = new("*,Auto") };
        Grid.SetRow(scroll, 0); Grid.SetRow(footer, 1);
        root.Children.Add(scroll); root.Children.Add(footer);
        Content = root;
        // Scans only if the window opens on the local step. The 100 ms delay lets the window
        // appear first.
        Opened += (_, _) => { if (_local) DispatcherTimer.RunOnce(StartScan, TimeSpan.FromMilliseconds(100)); };
        // LoadExisting runs before the first Render, so the edited source's step and values are
        // drawn.
        LoadExisting();
        Render();
    }

    /// <summary>
    /// When no provider item is selected, OpenRouter is used.
    /// </summary>
    string Provider => (_provider.SelectedItem as ComboBoxItem)?.Tag as string ?? OpenRouterId;
    bool IsOpenRouter => Provider == OpenRouterId;

    void LoadExisting()
    {
        if (_editingId is null) return;
        var setting = _w.Store.Snapshot().Sources.FirstOrDefault(s => s.Id == _editingId);
        if (setting is null) return;
        // Any kind other than openrouter or api is treated as a local runtime.
        _local = setting.Kind is not (OpenRouterId or "api");
        if (!_local)
        {
            // An api source stores its service id; a null service means a custom address.
            // Selecting the item fires the provider handler, which renders once before the fields
            // below are filled.
            var service = setting.Kind == OpenRouterId ? OpenRouterId : setting.Service ?? "custom";
            for (var i = 0; i < _provider.Items.Count; i++)
                if (_provider.Items[i] is ComboBoxItem item && item.Tag as string == service)
                    _provider.SelectedIndex = i;
        }
        _model.Text = setting.Model ?? "";
        _endpoint.Text = setting.Endpoint ?? "";
        _label.Text = setting.Label ?? "";
        _knownAs.Text = setting.ModelId ?? "";
        _languages.Text = string.Join(", ", setting.Languages ?? []);
        // Only the first stored skill is used, and anything other than audio.transcribe maps to
        // text generation.
        var skill = setting.Skills.FirstOrDefault() ?? "text.generate";
        _skill.SelectedIndex = skill == "audio.transcribe" ? 0 : 1;
    }

    void Render()
    {
        _body.Children.Clear();
        _body.Children.Add(Ui.Column(3,
            Ui.Text(_editingId is null ? "Add a model" : "Edit model source", "h1"),
            Ui.Wrap("Choose where it is, select what it serves, test one tiny call, then save it.", "muted")));

        _body.Children.Add(Ui.Text("1  Where is it?", "h2"));
        // Switching between local and remote invalidates any earlier test and redraws the other
        // step.
        var on = Ui.Button("On this PC", _local ? "allow" : "deny", "ModelLocal", () => { _local = true; _tested = false; Render(); }, "small");
        var remote = Ui.Button("Behind my API key", !_local ? "allow" : "deny", "ModelApiKey", () => { _local = false; _tested = false; Render(); }, "small");
        _body.Children.Add(Ui.Row(8, on, remote));
        if (_local) LocalStep();
        else ApiStep();

        _body.Children.Add(Ui.Text("2  What should it do?", "h2"));
        _body.Children.Add(Ui.Text("Skill", "label"));
        // API sources only generate text, so the skill is forced and locked there. Forcing it fires
        // its handler, which renders the body again.
        if (!_local && _skill.SelectedIndex != 1) { _skill.SelectedIndex = 1; return; }
        _skill.IsEnabled = _local;
        _body.Children.Add(_skill);
        _body.Children.Add(Ui.Text("Languages", "label"));
        _body.Children.Add(_languages);
        // The capability editor appears only for text generation, and Save writes it only for that
        // skill.
        if ((SelectedSkill() == "text.generate"))
            _body.Children.Add(_canDo.View);
        UpdateSuggestion();
        _body.Children.Add(_suggestion);

        _body.Children.Add(Ui.Rule(4));
        _body.Children.Add(_result);
        UpdateButtons();
    }

    void LocalStep()
    {
        // Reselecting a runtime below fills the model box with its first listed model, so the
        // typed model and address are kept here to restore that choice.
        var keptModel = _model.Text; var keptEndpoint = _endpoint.Text;
        _runtime.Items.Clear();
        foreach (var runtime in _runtimes)
        {
            var status = runtime.Running ? "running" : "not running";
            // The Tag holds the runtime record that PopulateModels, SelectRuntimeModel and
            // GuessKind read back.
            _runtime.Items.Add(new ComboBoxItem { Content = LocalRuntimes.Name(runtime.Kind, runtime.Endpoint) + " · " + status, Tag = runtime });
        }
        // Clearing the items loses the selection, so the runtime at the address already filled in
        // (picked before, or of a source being edited) is picked again, else the first running one.
        // When none runs, FindIndex gives -1 and Math.Max falls back to the first entry.
        if (_runtime.Items.Count > 0 && _runtime.SelectedIndex < 0)
        {
            var again = _runtimes.FindIndex(r => SourceEndpoint(r) == keptEndpoint);
            _runtime.SelectedIndex = again >= 0 ? again : Math.Max(0, _runtimes.FindIndex(r => r.Running));
        }
        // The model already filled in is picked again while the runtime lists it.
        for (var i = 0; i < _runtimeModel.Items.Count; i++)
            if ((_runtimeModel.Items[i] as ComboBoxItem)?.Tag is RuntimeModel kept && kept.Id == keptModel) _runtimeModel.SelectedIndex = i;

        // The card is shown only after a finished scan in which no runtime is running, never
        // during a scan or before the first one.
        if (_scanned && !_scanning && !_runtimes.Any(r => r.Running))
            _body.Children.Add(NoRuntimeCard());

        _body.Children.Add(Ui.Wrap("The wallet holds no model: pick one that runs in a program on this PC. It only uses that program after it answers here. A stopped program is shown so you know what to start.", "muted", "small"));
        _body.Children.Add(Ui.Text("Runtime", "label"));
        _body.Children.Add(_runtime);
        _body.Children.Add(Ui.Text("Model", "label"));
        _body.Children.Add(_runtimeModel);
        _body.Children.Add(Ui.Text("Endpoint", "label"));
        _body.Children.Add(_endpoint);
        _body.Children.Add(Ui.Text("Label", "label"));
        _body.Children.Add(_label);
        _body.Children.Add(Ui.Text("Known as", "label"));
        _body.Children.Add(_knownAs);
        // The guessed name is computed from the model box as it was at the last Render.
        _body.Children.Add(Ui.Wrap("The model's usual name. A site that asks for a model by name (google/gemma-3-1b-it) finds it by this. Leave it empty and the wallet guesses from the program's id" + (string.IsNullOrWhiteSpace(_model.Text) ? "." : ": " + ModelNames.FromLocal(_model.Text!) + "."), "muted", "small"));
        // The model search box is added only when more than eight runtimes are listed.
        if (_runtimes.Count > 8) _body.Children.Add(_search);
        var stopped = _runtimes.Where(r => !r.Running).ToList();
        // An empty runtime list occurs after a scan that timed out, failed or found nothing.
        if (_runtimes.Count == 0 && !_scanning)
            _body.Children.Add(Ui.Wrap("No programs answered. Start Llama, LM Studio or Ollama, then scan again.", "muted"));
        if (stopped.Count > 0) _body.Children.Add(Ui.Wrap("Not running — start it or download it. A stopped runtime cannot be tested.", "muted", "small"));
        // Pressing this during a scan changes nothing, because ScanAsync returns at once while
        // _scanning is set.
        _body.Children.Add(Ui.Button(_scanning ? "Scanning…" : "Scan again", "deny", "RuntimeScan", StartScan, "small"));
    }

    Control NoRuntimeCard() => Ui.Box("card", Ui.Column(7,
        Ui.Text("No local model app is running", "strong"),
        Ui.Wrap("Llama is free and open source, from the llama.cpp team and Hugging Face. It suggests a model that fits this PC and downloads it. Install it, let it download a model, then press Scan again. Already use LM Studio or Ollama? Start it and scan again.", "muted", "small"),
        Ui.Row(9, Ui.Button("Get Llama", "allow", "GetLlama", OpenLlamaPage, "small"), Ui.Text("llama.app", "muted", "small"))));
    void OpenLlamaPage() => OpenPage(LocalRuntimes.LlamaPage, "Go to https://llama.app yourself.");

    void OpenPage(string address, string fallback)
    {
        // Shell execution opens the address with the system's default handler, and the Process
        // handle is disposed straight away. Any failure except running out of memory shows the
        // fallback text.
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })?.Dispose(); } catch (Exception ex) when (ex is not OutOfMemoryException) { _result.Text = "Could not open the browser. " + fallback; }
    }

    /// <summary>Who the paste is for: the service when one is chosen, otherwise OpenRouter.</summary>
    string ProviderSecretName() => IsOpenRouter ? OpenRouterId : ApiServices.SecretName(Provider, _endpoint.Text);

    /// <summary>A key is already saved for this provider in the protected store.</summary>
    bool KeySaved
    {
        // An error from the secret store counts as no saved key, so the window falls back to
        // asking for one.
        get { try { return _w.Secrets.Has(ProviderSecretName()); } catch (Exception ex) when (ex is not OutOfMemoryException) { return false; } }
    }

    /// <summary>The key to use: the one just pasted, else the one saved.</summary>
    string? ActiveKey()
    {
        // A pasted key, trimmed, takes precedence over the saved one.
        if (!string.IsNullOrWhiteSpace(_key.Text)) return _key.Text.Trim();
        // A read failure gives null, which disables the fetch button and hides the key from Test.
        try { return _w.Secrets.Get(ProviderSecretName()); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    void ApiStep()
    {
        _body.Children.Add(Ui.Wrap("The key is written only to the wallet's protected store when you add these models. It is never read back or sent to an agent, and one key serves every model behind the same provider.", "muted", "small"));
        _body.Children.Add(Ui.Text("Provider", "label"));
        _body.Children.Add(_provider);
        var service = ApiServices.Find(Provider);
        if (service != null)
            _body.Children.Add(Ui.Row(8, Ui.Text("Need a key?", "muted", "small"), Ui.Link(service.KeyPage.Replace("https://", ""), "ModelKeyPage", () => OpenPage(service.KeyPage, "Go to " + service.KeyPage + " yourself."))));
        // The address box is shared with the local step, so its watermark is switched here to a
        // remote example.
        if (Provider == "custom")
        {
            _body.Children.Add(Ui.Text("Address", "label"));
            _endpoint.Watermark = "https://api.example.org/v1";
            _body.Children.Add(_endpoint);
        }
        _body.Children.Add(Ui.Text("API key", "label"));
        // A saved key is shown as a tick rather than a box, and its value is never read into the
        // form.
        if (KeySaved && !_replaceKey)
        {
            var saved = Ui.Row(10, Ui.Text("key saved ✓", "strong"), Ui.Link("use another key", "ModelKeyReplace", () => { _replaceKey = true; Render(); }));
            AutomationProperties.SetAutomationId(saved, "ModelKeySaved");
            _body.Children.Add(saved);
        }
        else _body.Children.Add(_key);
        _body.Children.Add(Ui.Text("Models", "label"));
        // OpenRouter models come from the wallet's catalogue; other providers need their list
        // fetched with the key.
        if (IsOpenRouter) CatalogPicker(); else ServicePicker();
        _body.Children.Add(Ui.Wrap("Or type a model id yourself:", "muted", "small"));
        _body.Children.Add(_model);
        _body.Children.Add(_picked);
        _body.Children.Add(Ui.Text("Label", "label"));
        _body.Children.Add(_label);
        _body.Children.Add(Ui.Wrap("A label names one model; with several ticked each keeps its own name.", "muted", "small"));
        UpdatePicked();
    }

    void CatalogPicker()
    {
        // Until the catalogue is loaded, only a typed model id can be added.
        if (!_w.Engine.Catalog.Loaded)
        {
            _body.Children.Add(Ui.Wrap("The list of models is not loaded yet (the wallet reads it from OpenRouter once a day). Type a model id below, or try again in a minute.", "muted", "small"));
            return;
        }
        // The Cheap button selects CatalogFilter.Paid; each button highlights itself when its
        // filter is active.
        var filters = Ui.Row(6,
            Ui.Button("All", _catalogFilter == CatalogFilter.All ? "allow" : "deny", "CatalogAll", () => { _catalogFilter = CatalogFilter.All; Render(); }, "small"),
            Ui.Button("Cheap", _catalogFilter == CatalogFilter.Paid ? "allow" : "deny", "CatalogCheap", () => { _catalogFilter = CatalogFilter.Paid; Render(); }, "small"),
            Ui.Button("Free", _catalogFilter == CatalogFilter.Free ? "allow" : "deny", "CatalogFree", () => { _catalogFilter = CatalogFilter.Free; Render(); }, "small"));
        _body.Children.Add(filters);
        _body.Children.Add(_filter);
        _body.Children.Add(_picker);
        FillPicker();
    }

    void ServicePicker()
    {
        // The label shows progress, then offers a reload once a list has arrived.
        var fetch = Ui.Button(_fetching ? "Loading…" : _serviceModels.Count > 0 ? "Reload the list" : "Show this provider's models", "deny", "ModelsFetch", FetchServiceModels, "small");
        // Fetching needs a pasted or saved key and is blocked while a fetch runs.
        fetch.IsEnabled = !_fetching && ActiveKey() != null;
        _body.Children.Add(fetch);
        if (_serviceModels.Count > 0)
        {
            _body.Children.Add(_filter);
            _body.Children.Add(_picker);
            FillPicker();
        }
        else if (ActiveKey() == null)
            _body.Children.Add(Ui.Wrap("Paste the key to see the models the provider offers.", "muted", "small"));
    }

    async void FetchServiceModels()
    {
        var key = ActiveKey();
        if (key is null) return;
        // The address is the known service's base URL, else the typed address for a custom
        // provider.
        var address = ApiServices.Find(Provider)?.BaseUrl ?? _endpoint.Text?.Trim() ?? "";
        _fetching = true; _result.Text = "";
        // This render shows Loading… and disables the button until the finally block renders
        // again.
        Render();
        try
        {
            var models = await ServiceModels.ListAsync(_w.Sources.TextHttp, address, key);
            _serviceModels = models.ToList();
            _result.Text = models.Count == 0 ? "The provider listed no models. Type a model id below." : "";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Messages longer than 120 characters are cut to 117 plus an ellipsis, so a
            // 200-character error shows 118 characters.
            _result.Text = "Could not read the provider's list: " + (ex.Message.Length > 120 ? ex.Message[..117] + "…" : ex.Message) + ". You can still type a model id.";
        }
        finally { _fetching = false; Render(); }
    }

    /// <summary>The models filtered by the typed words, shown as ticks; catalogue models carry their price.</summary>
    void FillPicker()
    {
        _picker.Children.Clear();
        var query = _filter.Text?.Trim() ?? "";
        var found = new List<(string id, string label, string detail)>();
        if (IsOpenRouter)
        {
            // Existing source ids are read once per fill to mark catalogue models that already
            // have an entry.
            var already = _w.Store.Read(s => s.Sources.Select(x => x.Id).ToHashSet(StringComparer.Ordinal));
            // Returns at most 25 matches, only for text generation, under the active filter.
            foreach (var m in _w.Engine.Catalog.Search(query, _catalogFilter, 25, "text.generate"))
            {
                // Shows free, else the typical cost of an answer with a floor of 0.000001 so a
                // tiny cost does not show as zero, else price unknown when no cost is known.
                var price = m.Free ? "free" : m.TypicalAnswerCost is { } cost ? "about " + Money.Show(Math.Max(0.000001m, cost)) + " an answer" : "price unknown";
                if (already.Contains("openrouter:" + m.Id)) price += " · already added";
                // Context is shown in whole thousands by integer division, so 131072 gives 131k
                // context. A length of zero or less is left out.
                found.Add((m.Id, ModelNames.Display(m.Id, m.Name), price + (m.ContextLength > 0 ? " · " + (m.ContextLength / 1000).ToString(CultureInfo.InvariantCulture) + "k context" : "")));
            }
        }
        else
            foreach (var id in _serviceModels.Where(id => query.Length == 0 || id.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(40))
                found.Add((id, id, ""));
        if (found.Count == 0)
            _picker.Children.Add(Ui.Wrap("No model matches. Try fewer words, or type a model id below.", "muted", "small"));
        foreach (var (id, name, detail) in found)
        {
            // Each box starts from _chosen, so ticks survive refiltering and rerendering.
            var box = new CheckBox { IsChecked = _chosen.Contains(id), MinWidth = 0, Padding = new(0), VerticalAlignment = VerticalAlignment.Top };
            AutomationProperties.SetAutomationId(box, "PickModel-" + id);
            AutomationProperties.SetName(box, name + (detail.Length > 0 ? ", " + detail : ""));
            box.IsCheckedChanged += (_, _) =>
            {
                // A tick updates the summary and the buttons without rebuilding the body.
                if (box.IsChecked == true) _chosen.Add(id); else _chosen.Remove(id);
                UpdatePicked(); UpdateButtons();
            };
            var text = new StackPanel { Spacing = 1, Margin = new(8, 0, 0, 0) };
            text.Children.Add(Ui.Wrap(name, "strong"));
            // The second line shows the id when it differs from the label, then the detail, with a
            // dot between them only when both appear.
            if (id != name || detail.Length > 0)
                text.Children.Add(Ui.Wrap((id != name ? id : "") + (id != name && detail.Length > 0 ? " · " : "") + detail, "muted", "small"));
            _picker.Children.Add(Ui.Columns("Auto,*", box, text));
        }
    }

    /// <summary>Everything that will be added: the ticked models, plus anything typed.</summary>
    List<string> Chosen()
    {
        // The ticked ids come first. A typed id is appended unless it is already ticked, compared
        // ordinally.
        var all = _chosen.ToList();
        var typed = _model.Text?.Trim();
        if (!string.IsNullOrEmpty(typed) && !all.Contains(typed, StringComparer.Ordinal))
            all.Add(typed);
        return all;
    }

    void UpdatePicked()
    {
        var all = Chosen();
        // For example, six models give "6 models will be added: a, b, c, d and 2 more."
        _picked.Text = all.Count == 0
            ? "Nothing chosen yet."
            : all.Count + (all.Count == 1 ? " model" : " models") + " will be added: " + string.Join(", ", all.Take(4)) + (all.Count > 4 ? " and " + (all.Count - 4) + " more" : "") + ".";
    }

    async Task ScanAsync()
    {
        // Only one scan runs at a time; further calls return at once.
        if (_scanning) return;
        _scanning = true; Render();
        var scanNumber = ++_scanNumber;
        // A watchdog: if this same scan is still running after 5 s, it is abandoned with an empty
        // runtime list, and the screen shows that no program answered.
        DispatcherTimer.RunOnce(() =>
        {
            if (!_scanning || scanNumber != _scanNumber) return;
            _runtimes = [];
            _scanning = false;
            _scanned = true;
            Render();
        }, TimeSpan.FromSeconds(5));
        IReadOnlyList<RegistryRuntimeInfo> runtimes;
        try
        {
            // Runs the registry listing on the thread pool and waits at most 4 s. On timeout the
            // list is empty and the late result is ignored, so the result normally arrives before
            // the 5 s watchdog.
            var scan = Task.Run(() => _w.Registry.ListRuntimesAsync());
            runtimes = await Task.WhenAny(scan, Task.Delay(TimeSpan.FromSeconds(4))) == scan
                ? await scan
                : Array.Empty<RegistryRuntimeInfo>();
        }
        catch
        {
            // Any failure of the listing is treated as finding no runtimes.
            runtimes = Array.Empty<RegistryRuntimeInfo>();
        }
        // Posted to the UI thread and dropped if a newer scan has started, which can happen only
        // after the watchdog has cleared _scanning.
        DesktopUi.PostSafe(() =>
        {
            if (scanNumber != _scanNumber) return;
            _runtimes = runtimes.ToList();
            _scanning = false;
            _scanned = true;
            Render();
        });
    }

    /// <summary>
    /// Fire-and-forget start; ScanObservedAsync observes every failure.
    /// </summary>
    void StartScan() => _ = ScanObservedAsync();

    async Task ScanObservedAsync()
    {
        // ConfigureAwait(true) resumes on the UI context.
        try { await ScanAsync().ConfigureAwait(true); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorLog.Write(WalletPaths.Home, ex);
            // The failure is logged, then the scanning flag is reset on the UI thread so a new
            // scan can start.
            DesktopUi.PostSafe(() => { _scanning = false; _result.Text = "The runtime scan failed. Try again."; Render(); });
        }
    }

    void PopulateModels()
    {
        var runtime = (_runtime.SelectedItem as ComboBoxItem)?.Tag as RegistryRuntimeInfo;
        _runtimeModel.Items.Clear();
        // Without a selected runtime, the model list stays empty.
        if (runtime is null) return;
        var query = _search.Text?.Trim() ?? "";
        var speech = SelectedSkill() == "audio.transcribe";
        // Models are matched by name, or by id when there is no name. For transcription, ids that
        // look like speech models sort first, since true orders before false in a descending sort.
        foreach (var m in runtime.Models
            .Where(m => query.Length == 0 || (m.Name ?? m.Id).Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(m => speech && LooksLikeSpeechModel(m.Id)))
            _runtimeModel.Items.Add(new ComboBoxItem { Content = m.Name is null ? m.Id : m.Name + "  ·  " + m.Id, Tag = m });
        // Selecting the first model fires SelectRuntimeModel, which fills the model and address
        // boxes.
        if (_runtimeModel.Items.Count > 0) _runtimeModel.SelectedIndex = 0;
    }

    void SelectRuntime()
    {
        // The models are listed first, so SelectRuntimeModel sees the new list's selection.
        PopulateModels();
        SelectRuntimeModel();
    }

    void SelectRuntimeModel()
    {
        // A stopped runtime can be picked without overwriting the typed address or model.
        if ((_runtime.SelectedItem as ComboBoxItem)?.Tag is not RegistryRuntimeInfo runtime || !runtime.Running) return;
        _endpoint.Text = SourceEndpoint(runtime);
        if ((_runtimeModel.SelectedItem as ComboBoxItem)?.Tag is RuntimeModel m) _model.Text = m.Id;
        UpdateSuggestion(); UpdateButtons();
    }

    /// <summary>The address a source of this runtime is saved with: Ollama's OpenAI surface is under /v1.</summary>
    static string SourceEndpoint(RegistryRuntimeInfo runtime) => runtime.Kind == "ollama" ? runtime.Endpoint.TrimEnd('/') + "/v1" : runtime.Endpoint;

    /// <summary>
    /// With no skill selected, text generation is assumed.
    /// </summary>
    string SelectedSkill() => (_skill.SelectedItem as ComboBoxItem)?.Tag as string ?? "text.generate";

    /// <summary>
    /// A case-insensitive substring test, so an id such as openai/whisper-large matches.
    /// </summary>
    static bool LooksLikeSpeechModel(string id) =>
        new[] { "asr", "whisper", "speech", "voxtral", "parakeet", "canary", "audio" }.Any(word => id.Contains(word, StringComparison.OrdinalIgnoreCase));

    void UpdateSuggestion()
    {
        if (SelectedSkill() == "audio.transcribe")
        {
            _suggestion.Text = _local
                ? "Pick a speech model that the program has loaded, for example Qwen3-ASR in Llama. The test sends it a short sound. Leave Languages empty to take any language."
                : "A paid speech model needs no setup here: add your OpenRouter key on the My models page, under Paid speech.";
            return;
        }
        // The Qwen hint needs an empty Languages box and a model id containing qwen, in any case.
        if (_languages.Text?.Length == 0 && _model.Text?.Contains("qwen", StringComparison.OrdinalIgnoreCase) == true)
            _suggestion.Text = "Suggested because it is local and free. For Russian, a Qwen model is a good first try.";
        else _suggestion.Text = "";
    }

    SourceDraft Draft(string? model = null)
    {
        // A local source uses the typed id; an API source uses the first chosen model unless one
        // is passed in.
        model ??= _local ? _model.Text?.Trim() : Chosen().FirstOrDefault();
        // Locally the kind is the fixed word of the runtime program — what the
        // agents and the engine know — so a runtime reached at another address
        // keeps its own name (a remote llama-server is still a llama, not an
        // Ollama).
        if (_local) return new SourceDraft(GuessKind(), model, _endpoint.Text?.Trim(), [SelectedSkill()], ParseLanguages(), _label.Text?.Trim());
        // OpenRouter sources always get the fixed OpenRouter address and the text skill.
        if (IsOpenRouter) return new SourceDraft(OpenRouterId, model, "https://openrouter.ai/api/v1", ["text.generate"], ParseLanguages(), _label.Text?.Trim());
        var service = ApiServices.Find(Provider);
        // Other API sources get the service's base URL, else the typed address, and carry the
        // provider id.
        return new SourceDraft("api", model, service?.BaseUrl ?? _endpoint.Text?.Trim(), ["text.generate"], ParseLanguages(), _label.Text?.Trim(), Provider);
    }

    /// <summary>The runtime the selected model was read from — openai-compatible when none is selected.</summary>
    string GuessKind() => ((_runtime.SelectedItem as ComboBoxItem)?.Tag as RegistryRuntimeInfo)?.Kind ?? "openai-compatible";
    /// <summary>
    /// Splits on commas, trims, maps each entry through Vocabulary.PrimaryLanguage and drops nulls
    /// and duplicates. For example, " ru, , en " yields two entries before mapping.
    /// </summary>
    IReadOnlyList<string> ParseLanguages() => (_languages.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(Vocabulary.PrimaryLanguage).Where(x => x != null).Cast<string>().Distinct(StringComparer.Ordinal).ToArray();

    async void Test()
    {
        // The button is disabled during the test. A local transcription test warns about a slow
        // first load.
        _test.IsEnabled = false; _result.Text = SelectedSkill() == "audio.transcribe" && _local ? "Testing… the first test can take a minute while the program loads the model." : "Testing…";
        try
        {
            // A new source is tested as a draft. An edited source is tested by its stored id, not
            // by the values now in the form. A key is passed only for remote sources, and it is
            // the pasted text.
            var r = _editingId is null ? await _w.Registry.TestDraftAsync(Draft(), capability: true, apiKey: _local ? null : _key.Text) : await _w.Registry.TestSourceAsync(_editingId, capability: true, apiKey: _local ? null : _key.Text);
            // The test pass mirrors the result, so a failed test leaves Save disabled.
            _tested = r.Ok; _result.Text = r.Message;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _tested = false; _result.Text = "Test failed: " + (ex.Message.Length > 160 ? ex.Message[..157] + "…" : ex.Message); }
        finally { _test.IsEnabled = true; UpdateButtons(); }
    }

    void Save()
    {
        var ids = new List<string>();
        RegistryOperationResult result;
        if (_editingId != null)
        {
            // For an API edit, the first chosen model is used, else the typed one; only one model
            // is kept.
            var editedModel = _local ? _model.Text?.Trim() : Chosen().FirstOrDefault() ?? _model.Text?.Trim();
            var edit = Draft(editedModel);
            result = _w.Registry.UpdateSource(_editingId, new(edit.Kind, edit.Model, edit.Endpoint, edit.Skills, edit.Languages, edit.Label), "you in the window");
            // The registry may return a different id; the edited id is the fallback.
            if (result.Ok) ids.Add(result.Id ?? _editingId);
            if (result.Ok && !_local && !string.IsNullOrWhiteSpace(_key.Text))
            {
                // Waits synchronously for the key to be stored, then reports either the key
                // failure or a combined success.
                var keySaved = _w.Registry.SetApiKeyAsync(result.Id ?? _editingId, _key.Text, "you in the window", false, true).GetAwaiter().GetResult();
                if (!keySaved.Ok) result = keySaved;
                else result = RegistryOperationResult.Success("Saved. The new key is saved ✓ and replaces the old one.", result.Id ?? _editingId);
            }
        }
        else if (_local)
        {
            // A local add creates exactly one source.
            result = _w.Registry.AddSource(Draft(), "you in the window");
            if (result.Ok) ids.Add(result.Id!);
        }
        else
        {
            // One entry per chosen model: they only differ by their model id,
            // so catalog search, tests and planning keep seeing distinct models.
            var problems = new List<string>();
            var failed = 0;
            // Starts as a failure, so an empty choice reports "Nothing was added."
            result = RegistryOperationResult.Failure("Nothing was added.");
            foreach (var model in Chosen())
            {
                var one = _w.Registry.AddSource(Draft(model), "you in the window");
                // Here failed counts the failures, which the message reports as the number that
                // could not be added. The loop keeps going past a failed model.
                if (!one.Ok) { failed++; problems.Add(model + ": " + one.Message); continue; }
                ids.Add(one.Id!);
                // Result holds the last successful add.
                result = one;
            }
            if (ids.Count > 0 && !string.IsNullOrWhiteSpace(_key.Text))
            {
                // The key is stored once, against the first added source.
                var keySaved = _w.Registry.SetApiKeyAsync(ids[0], _key.Text, "you in the window", false, true).GetAwaiter().GetResult();
                if (!keySaved.Ok) result = keySaved;
            }
            // For example, three chosen with one failure give "Added 2 models; 1 could not be
            // added (id: message)."
            if (ids.Count > 0 && result.Ok) result = RegistryOperationResult.Success((ids.Count == 1 ? "Added 1 model" : "Added " + ids.Count + " models") + (failed > 0 ? "; " + failed + " could not be added (" + problems[0] + ")" : "") + ".", ids[0]);
            else if (problems.Count > 0) result = RegistryOperationResult.Failure(string.Join(" ", problems.Take(2)));
        }
        // The known-as name is written only for a single local text source; a blank box stores
        // null.
        if (result.Ok && _local && ids.Count == 1 && SelectedSkill() == "text.generate")
        {
            var known = _knownAs.Text?.Trim();
            _w.Store.Update(s => s.Source(ids[0]).ModelId = string.IsNullOrWhiteSpace(known) ? null : known);
        }
        // What the model CAN do — typed once, where the answer is written.
        if (result.Ok && SelectedSkill() == "text.generate" && ids.Count > 0 && (_editingId is not null || _canDo.Inputs is not null || _canDo.Outputs is not null))
        {
            // Capabilities are written to every saved source, then the engine is told that source
            // properties changed.
            _w.Store.Update(s => { foreach (var id in ids) _canDo.WriteTo(s.Source(id)); });
            _w.Engine.SourcePropertiesChanged();
        }
        // The pasted key is cleared whatever the outcome.
        _key.Text = "";
        _result.Text = result.Message;
        // On success the message stays on screen for half a second before the window closes.
        if (result.Ok) DispatcherTimer.RunOnce(() => Close(), TimeSpan.FromMilliseconds(500));
        else UpdateButtons();
    }

    void UpdateButtons()
    {
        // Locally, Test needs a model and an address, and Save needs both plus a passing test.
        if (_local) { _save.IsEnabled = !string.IsNullOrWhiteSpace(_model.Text) && !string.IsNullOrWhiteSpace(_endpoint.Text) && _tested; _test.IsEnabled = !string.IsNullOrWhiteSpace(_model.Text) && !string.IsNullOrWhiteSpace(_endpoint.Text); }
        else
        {
            var hasModel = Chosen().Count > 0;
            // Remote needs a pasted or saved key, or an edit of an existing source.
            var hasKey = !string.IsNullOrWhiteSpace(_key.Text) || KeySaved || _editingId != null;
            // Only the custom provider requires a typed address.
            var hasAddress = Provider != "custom" || !string.IsNullOrWhiteSpace(_endpoint.Text);
            _save.IsEnabled = hasModel && hasKey && hasAddress && _tested;
            _test.IsEnabled = hasModel && hasKey && hasAddress;
            // Keeps the summary in step with typing in the model box.
            if (_picked != null) UpdatePicked();
        }
    }
}
