/*
 * Builds a dialog that adds a new model source or edits an existing one, either a model served by
 * a program on this PC or a model reached through a provider with an API key. Render rebuilds the
 * whole body from the window's fields whenever a choice changes. It calls LocalStep or ApiStep,
 * then adds the skill and languages section, and UpdateButtons enables Test and Save from that
 * same state. The local path scans the registry for runtimes after the window opens, fills the
 * runtime and model combos, and copies the chosen model and endpoint into the text boxes. The API
 * path picks a provider, takes the key from the text box or the secret store, and lets several
 * models be ticked from the OpenRouter catalog or a fetched list. Save needs a passing Test, and
 * edits to the model, key, endpoint, languages, skill or provider clear that result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Sources;
using Calrizo.Wallet.Settings;
using LocalRuntimes = Calrizo.Wallet.Sources.LocalRuntimes;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Adding (or editing) a model source with a clear, staged choice.
/// </summary>
internal sealed class AddModelWindow : Window
{
   // The provider tag and source kind for OpenRouter.
   private const string OpenRouterId = "openrouter";

   private readonly WalletServices _w;
   /// <summary>
   /// Null when adding. When editing it holds the source id, which changes the titles, makes Test
   /// check the stored source, and makes Save update that source in place.
   /// </summary>
   private readonly string _editingId;
   /// <summary>
   /// Rebuilt from scratch by every Render. The controls it holds are created once in the
   /// constructor, so their text and selection survive each rebuild.
   /// </summary>
   private readonly StackPanel _body = new() { Spacing = 13 };
   private readonly TextBlock _result;
   private readonly TextBox _model;
   private readonly TextBox _endpoint;
   private readonly TextBox _label;
   private readonly TextBox _knownAs;
   private readonly TextBox _languages;
   private readonly TextBox _key;
   private readonly ComboBox _skill;

   private readonly ComboBox _runtime;
   private readonly ComboBox _runtimeModel;

   // The provider behind an OpenAI-style api: catalog entry, or a custom address.
   private readonly ComboBox _provider;
   private readonly TextBox _search;
   private readonly TextBox _filter;
   private readonly StackPanel _picker;
   private readonly TextBlock _picked;
   /// <summary>
   /// Model ids ticked in the picker, compared ordinally. The set outlives FillPicker refills, so
   /// ticks stay while the search text changes. A provider change clears it.
   /// </summary>
   private readonly HashSet<string> _chosen = new(StringComparer.Ordinal);
   private readonly Button _test;
   private readonly Button _save;
   private readonly TextBlock _suggestion;
   /// <summary>
   /// Placeholder runtimes shown before the first scan finishes, all marked as not running and with
   /// no models. A scan replaces the list with its results, or with an empty list when it times out
   /// or fails.
   /// </summary>
   private List<RegistryRuntimeInfo> _runtimes = new()
   {
      new RegistryRuntimeInfo("lmstudio", "http://127.0.0.1:1234/v1", false, Array.Empty<RuntimeModel>(), null, null),
      new RegistryRuntimeInfo("ollama", "http://127.0.0.1:11434", false, Array.Empty<RuntimeModel>(), null, null),
      new RegistryRuntimeInfo("openai-compatible", "http://127.0.0.1:9931/v1", false, Array.Empty<RuntimeModel>(), null, null)
   };

   // The current provider's model list, fetched with its key.
   private List<string> _serviceModels = new();
   private CatalogFilter _catalogFilter;
   /// <summary>
   /// The window opens on the "On this PC" path. LoadExisting switches it to the API path when the
   /// edited source has an API kind.
   /// </summary>
   private bool _local = true;
   /// <summary>
   /// True only after the latest Test call reported Ok. Save stays disabled until then.
   /// </summary>
   private bool _tested;
   /// <summary>
   /// _scanning is true while a probe is in flight, and _scanned becomes true once any scan has
   /// settled. Together they decide whether the no-runtime card shows, so the card never appears
   /// mid-scan.
   /// </summary>
   private bool _scanning;
   private bool _scanned;
   private bool _fetching;
   /// <summary>
   /// Set by the "use another key" link. It shows the key box even though a key is already saved
   /// for this provider.
   /// </summary>
   private bool _replaceKey;
   /// <summary>
   /// Counts scans. Each scan keeps its own number, and its timer and result handler drop their
   /// work when a newer scan has started since.
   /// </summary>
   private int _scanNumber;

   /// <summary>
   /// Creates every control once, wires the handlers, fills the form from an edited source, then
   /// renders the first body.
   /// </summary>
   public AddModelWindow(WalletServices services, string sourceId = null)
   {
      _w = services;
      _editingId = sourceId;
      _model = new TextBox { Watermark = "model id", MinWidth = 300 };
      _model.Classes.Add("mono");
      _endpoint = new TextBox { Watermark = "http://127.0.0.1:1234/v1", MinWidth = 300 };
      _endpoint.Classes.Add("mono");
      _label = new TextBox { Watermark = "optional friendly name", MinWidth = 300 };
      _knownAs = new TextBox { Watermark = "optional, for example google/gemma-3-1b-it", MinWidth = 300 };
      _knownAs.Classes.Add("mono");
      _languages = new TextBox { Watermark = "optional, for example ru, en", MinWidth = 300 };
      // The key is masked as it is typed, and Save clears the box afterwards.
      _key = new TextBox { PasswordChar = '•', Watermark = "paste the key here; it is never shown again", MinWidth = 360 };
      _skill = new ComboBox { MinWidth = 230 };
      _runtime = new ComboBox { MinWidth = 300 };
      _runtimeModel = new ComboBox { MinWidth = 300 };
      _provider = new ComboBox { MinWidth = 300 };
      _search = new TextBox { Watermark = "Search models", MinWidth = 300 };
      _filter = new TextBox { Watermark = "Search models", MinWidth = 300 };
      _picker = new StackPanel { Spacing = 5 };
      _picked = Ui.Wrap(string.Empty, "muted", "small");
      _result = Ui.Wrap(string.Empty, "muted");
      _suggestion = Ui.Wrap(string.Empty, "muted", "small");
      Title = sourceId is null ? "Add a model" : "Edit model source";
      Width = 690;
      Height = 700;
      MinWidth = 620;
      MinHeight = 520;
      Background = Brushes.White;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Calrizo.Wallet/Assets/app.ico")));
      MaxHeight = WindowLayout.MaxHeight(this);
      // What it can serve.
      foreach (var skill in new[] { "audio.transcribe", "text.generate" })
      {
         // Tag holds the skill id that Draft and SelectedSkill read, and Content holds its display
         // name.
         _skill.Items.Add(new ComboBoxItem { Content = Vocabulary.SkillName(skill), Tag = skill });
      }
      // Index 1 is "text.generate", from the order of the array above. LoadExisting and Render
      // rely on this index mapping.
      _skill.SelectedIndex = 1;
      // This handler also runs when Render or LoadExisting sets the index in code, not only when
      // the user picks a skill.
      _skill.SelectionChanged += (_, _) =>
      {
         _tested = false;
         Render();
      };
      // Built-in services with OpenAI-style chat completions, then a custom one.
      _provider.Items.Add(new ComboBoxItem { Content = "OpenRouter · hundreds of models, one key", Tag = OpenRouterId });
      foreach (var service in ApiServices.All)
      {
         _provider.Items.Add(new ComboBoxItem { Content = service.Name, Tag = service.Id });
      }
      _provider.Items.Add(new ComboBoxItem { Content = "Another OpenAI-style service (its own address)", Tag = "custom" });
      _provider.SelectedIndex = 0;
      // Ticks, the fetched list, the typed key and the replace flag all belong to the old
      // provider, so they are dropped before the body is rebuilt.
      _provider.SelectionChanged += (_, _) =>
      {
         _tested = false;
         _chosen.Clear();
         _serviceModels = new List<string>();
         _replaceKey = false;
         _key.Text = string.Empty;
         Render();
      };
      _runtime.SelectionChanged += (_, _) => SelectRuntime();
      _runtimeModel.SelectionChanged += (_, _) => SelectRuntimeModel();
      // _search narrows the runtime model combo, while _filter narrows the checkbox picker of API
      // models.
      _search.TextChanged += (_, _) => PopulateModels();
      _filter.TextChanged += (_, _) => FillPicker();
      // These text boxes clear the test result and refresh the buttons without rebuilding the
      // body.
      _model.TextChanged += (_, _) =>
      {
         _tested = false;
         UpdateButtons();
      };
      _key.TextChanged += (_, _) =>
      {
         _tested = false;
         UpdateButtons();
      };
      _endpoint.TextChanged += (_, _) =>
      {
         _tested = false;
         UpdateButtons();
      };
      _languages.TextChanged += (_, _) =>
      {
         _tested = false;
         UpdateButtons();
      };
      _test = Ui.Button("Test", "deny", "SourceTest", Test, "small");
      _save = Ui.Button(sourceId is null ? "Add" : "Save changes", "allow", "SourceSave", Save, "small");
      // Save starts disabled and waits for UpdateButtons to see a passing test.
      _save.IsEnabled = false;
      AutomationProperties.SetName(_test, "Test this model");
      AutomationProperties.SetName(_save, sourceId is null ? "Add this model" : "Save model changes");
      var scroll = new ScrollViewer
      {
         Content = _body,
         HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
         HorizontalContentAlignment = HorizontalAlignment.Stretch,
         VerticalContentAlignment = VerticalAlignment.Top,
         Margin = new Thickness(30, 25, 30, 25)
      };
      // Pins the body to the viewport width minus the scroll margins, so long text wraps instead
      // of widening the content. With 30 px margins on each side, a 690 px viewport gives a 630 px
      // body, and Math.Max keeps the width from going negative.
      scroll.SizeChanged += (_, _) =>
      {
         if (scroll.Bounds.Width > 0)
         {
            _body.Width = Math.Max(
               0,
               scroll.Bounds.Width - scroll.Margin.Left - scroll.Margin.Right);
         }
      };
      var footer = Ui.Row(8, _test, _save);
      footer.Margin = new Thickness(30, 0, 30, 25);
      Content = new Grid
      {
         RowDefinitions = new RowDefinitions("*,Auto"),
         Children = { scroll, footer }
      };
      Grid.SetRow(scroll, 0);
      Grid.SetRow(footer, 1);
      // The Opened handler runs only for the local path. When an API source is being edited, no
      // runtime scan starts when the window opens.
      Opened += (_, _) =>
      {
         // Scan the local programs after the window is shown, not during set-up.
         if (_local)
         {
            // The 100 ms delay lets the window draw before the probe starts.
            DispatcherTimer.RunOnce(StartScan, TimeSpan.FromMilliseconds(100));
         }
      };
      // Runs before the first Render so the opening body already shows the edited source's kind,
      // provider and fields.
      LoadExisting();
      Render();
   }

   /// <summary>
   /// Reads the selected item's tag, and falls back to the OpenRouter id when nothing is selected.
   /// </summary>
   private string Provider =>
      (_provider.SelectedItem as ComboBoxItem)?.Tag as string ?? OpenRouterId;

   private bool IsOpenRouter => Provider == OpenRouterId;

   private void LoadExisting()
   {
      if (_editingId is null)
      {
         return;
      }
      // When no stored source has this id, the form keeps its add defaults, but _editingId stays
      // set.
      var existing = _w.Store.Snapshot().Sources.FirstOrDefault(s => s.Id == _editingId);
      if (existing is null)
      {
         return;
      }
      // Editing keeps the kind: a model run by a local program is shown as one.
      _local = existing.Kind != OpenRouterId && existing.Kind != "api";
      if (!_local)
      {
         // An "api" source with no Service maps to the "custom" entry. The loop keeps the last
         // matching index. If nothing matches, the selection stays at index 0.
         var provider = existing.Kind == OpenRouterId ? OpenRouterId : existing.Service ?? "custom";
         for (var index = 0; index < _provider.Items.Count; index++)
         {
            if ((_provider.Items[index] as ComboBoxItem)?.Tag is string tag && tag == provider)
            {
               // Setting the index fires the provider handler, which wipes the key, ticks and
               // model list. The text fields are filled only after this so that the reset cannot
               // erase them.
               _provider.SelectedIndex = index;
            }
         }
      }
      _model.Text = existing.Model ?? string.Empty;
      _endpoint.Text = existing.Endpoint ?? string.Empty;
      _label.Text = existing.Label ?? string.Empty;
      _knownAs.Text = existing.ModelId ?? string.Empty;
      // Joined with ", " so that ParseLanguages splits them back into the same entries.
      _languages.Text = string.Join(", ", existing.Languages);
      var skill = existing.Skills.FirstOrDefault() ?? "text.generate";
      // Any first skill other than "audio.transcribe", or no skill at all, selects text
      // generation.
      _skill.SelectedIndex = skill == "audio.transcribe" ? 0 : 1;
   }

   /// <summary>
   /// Rebuilds the body in order: heading, where-is-it choice, the local or API step, the skill and
   /// languages, the suggestion, then the result line. It finishes by refreshing the buttons.
   /// </summary>
   private void Render()
   {
      _body.Children.Clear();
      _body.Children.Add(Ui.Column(3,
         Ui.Text(_editingId is null ? "Add a model" : "Edit model source", "h1"),
         Ui.Wrap("Choose where it is, select what it serves, test one tiny call, then save it.", "muted")));
      _body.Children.Add(Ui.Text("1  Where is it?", "h2"));
      // The button for the current path gets the "allow" style. Either button resets the test
      // result, because the draft's kind changes.
      var choices = Ui.Row(
         8,
         Ui.Button("On this PC", _local ? "allow" : "deny", "ModelLocal", () =>
         {
            _local = true;
            _tested = false;
            Render();
         }, "small"),
         Ui.Button("Behind my API key", _local ? "deny" : "allow", "ModelApiKey", () =>
         {
            _local = false;
            _tested = false;
            Render();
         }, "small"));
      _body.Children.Add(choices);
      if (_local)
      {
         LocalStep();
      }
      else
      {
         ApiStep();
      }
      // What it is for: the skill and the languages it handles.
      _body.Children.Add(Ui.Text("2  What should it do?", "h2"));
      _body.Children.Add(Ui.Text("Skill", "label"));
      // API sources are always added for text generation, and Draft hard-codes that skill too.
      // Forcing the combo keeps the shown skill in line and fires its handler, which clears
      // _tested and renders the body again.
      if (!_local && _skill.SelectedIndex != 1)
      {
         _skill.SelectedIndex = 1;
         // The nested Render started by the handler has already built a complete body, so going on
         // here would append a second skill section.
         return;
      }
      // Only local sources may choose speech. For API sources the combo stays visible but locked.
      _skill.IsEnabled = _local;
      _body.Children.Add(_skill);
      _body.Children.Add(Ui.Text("Languages", "label"));
      _body.Children.Add(_languages);
      UpdateSuggestion();
      _body.Children.Add(_suggestion);
      _body.Children.Add(Ui.Rule());
      _body.Children.Add(_result);
      UpdateButtons();
   }

   private void LocalStep()
   {
      // The previous runtime and model are captured before Items.Clear, because clearing the items
      // drops the selection.
      var previous = (_runtime.SelectedItem as ComboBoxItem)?.Tag as RegistryRuntimeInfo;
      var previousModel = ((_runtimeModel.SelectedItem as ComboBoxItem)?.Tag as RuntimeModel)?.Id;
      _runtime.Items.Clear();
      foreach (var runtime in _runtimes)
      {
         var state = runtime.Running ? "running" : "not running";
         _runtime.Items.Add(new ComboBoxItem
         {
            Content = $"{LocalRuntimes.Name(runtime.Kind, runtime.Endpoint)} · {state}",
            Tag = runtime
         });
      }
      // The previous selection is restored across a rebuild while that program runs. Otherwise
      // the first running program is chosen, and index 0 when none runs, since FindIndex returns -1.
      if (_runtime.Items.Count > 0 && _runtime.SelectedIndex < 0)
      {
         var kept = previous is null
            ? -1
            : _runtimes.FindIndex(runtime => runtime.Running && runtime.Kind == previous.Kind && runtime.Endpoint == previous.Endpoint);
         _runtime.SelectedIndex = kept >= 0 ? kept : Math.Max(0, _runtimes.FindIndex(runtime => runtime.Running));
         // Setting the runtime index fires SelectRuntime, which refills the model combo and
         // selects its first entry. The loop then moves the selection back to the previously
         // chosen model id, if it is still offered.
         if (kept >= 0 && previousModel is not null)
         {
            for (var index = 0; index < _runtimeModel.Items.Count; index++)
            {
               if ((_runtimeModel.Items[index] as ComboBoxItem)?.Tag is RuntimeModel item && item.Id == previousModel)
               {
                  _runtimeModel.SelectedIndex = index;
                  break;
               }
            }
         }
      }
      // The empty card appears only after a scan has finished and found no running program.
      if (_scanned && !_scanning && !_runtimes.Any(runtime => runtime.Running))
      {
         // An honest empty state: no running program, so nothing to pick from.
         _body.Children.Add(NoRuntimeCard());
      }
      _body.Children.Add(Ui.Wrap(
         "The wallet holds no model: pick one that runs in a program on this PC. "
         + "It only uses that program after it answers here. A stopped program is shown so you know what to start.", "muted", "small"));
      _body.Children.Add(Ui.Text("Runtime", "label"));
      _body.Children.Add(_runtime);
      _body.Children.Add(Ui.Text("Model", "label"));
      _body.Children.Add(_runtimeModel);
      _body.Children.Add(Ui.Text("Endpoint", "label"));
      _body.Children.Add(_endpoint);
      _body.Children.Add(Ui.Text("Label", "label"));
      _body.Children.Add(_label);
      // Besides the local name: the usual name that sites ask for.
      _body.Children.Add(Ui.Text("Known as", "label"));
      _body.Children.Add(_knownAs);
      // The guessed name comes from ModelNames.FromLocal on the current model text. It is computed
      // at render time, so typing in the model box updates it only on the next Render.
      _body.Children.Add(Ui.Wrap(
         "The model's usual name. A site that asks for a model by name (google/gemma-3-1b-it) finds it by this. "
         + "Leave it empty and the wallet guesses from the program's id" +
         (string.IsNullOrWhiteSpace(_model.Text) ? "." : ": " + ModelNames.FromLocal(_model.Text) + ".") , "muted", "small"));
      // The model search box is added only when more than eight runtimes are listed.
      if (_runtimes.Count > 8)
      {
         _body.Children.Add(_search);
      }
      var stopped = _runtimes.Where(runtime => !runtime.Running).ToList();
      // _runtimes is empty after a scan that timed out, failed or found nothing.
      if (_runtimes.Count == 0 && !_scanning)
      {
         _body.Children.Add(Ui.Wrap("No programs answered. Start Llama, LM Studio or Ollama, then scan again.", "muted"));
      }
      if (stopped.Count > 0)
      {
         _body.Children.Add(Ui.Wrap("Not running — start it or download it. A stopped runtime cannot be tested.", "muted", "small"));
      }
      // Pressing the button while a scan is running changes nothing, because ScanAsync returns
      // early when _scanning is set.
      _body.Children.Add(Ui.Button(_scanning ? "Scanning…" : "Scan again", "deny", "RuntimeScan", StartScan, "small"));
   }

   // No local programs are running: offer one to install.
   private Control NoRuntimeCard()
   {
      var stack = Ui.Column(
         7,
         Ui.Text("No local model app is running", "strong"),
         Ui.Wrap("Llama is free and open source, from the llama.cpp team and Hugging Face. It suggests a model that fits this PC and downloads it. "
            + "Install it, let it download a model, then press Scan again. Already use LM Studio or Ollama? Start it and scan again.", "muted", "small"),
         Ui.Row(9, Ui.Button("Get Llama", "allow", "GetLlama", OpenLlamaPage, "small"), Ui.Text("llama.app", "muted", "small")));
      return Ui.Box("card", stack);
   }

   private void OpenLlamaPage() => OpenPage("https://llama.app", "Go to https://llama.app yourself.");

   /// <summary>
   /// UseShellExecute hands the address to the system's default handler, and the returned Process
   /// is disposed right away. Any failure other than running out of memory only writes the fallback
   /// hint into the result line.
   /// </summary>
   private void OpenPage(string address, string fallback)
   {
      try
      {
         System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true })?.Dispose();
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
         _result.Text = "Could not open the browser. " + fallback;
      }
   }

   // One key serves every model behind the same provider, including a custom
   // address, so the key lives under that provider's own name.
   private string ProviderSecretName()
   {
      // For a custom provider the name also takes the typed address, so whether a saved key is
      // found can change as the address is typed.
      return IsOpenRouter ? OpenRouterId : ApiServices.SecretName(Provider, _endpoint.Text);
   }

   /// <summary>
   /// Errors from the secret store count as no saved key rather than surfacing.
   /// </summary>
   private bool KeySaved
   {
      get
      {
         try
         {
            return _w.Secrets.Has(ProviderSecretName());
         }
         catch (Exception error) when (error is not OutOfMemoryException)
         {
            return false;
         }
      }
   }

   // The key to test or read the service with: what was typed, else what is saved.
   private string ActiveKey()
   {
      // A typed key wins and is trimmed. Otherwise the saved key for the same provider secret name
      // is read, and a store error gives null.
      if (!string.IsNullOrWhiteSpace(_key.Text))
      {
         return _key.Text.Trim();
      }
      try
      {
         return _w.Secrets.Get(ProviderSecretName());
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
         return null;
      }
   }

   // The first step behind an API key: the provider, then its models as a list.
   // OpenRouter keeps its own browser, with prices and context sizes.
   private void ApiStep()
   {
      _body.Children.Add(Ui.Wrap(
         "The key is written only to the wallet's protected store when you add these models. It is never read back or sent to an agent, and one key serves every model behind the same provider.", "muted", "small"));
      _body.Children.Add(Ui.Text("Provider", "label"));
      _body.Children.Add(_provider);
      // The key-page link appears only when ApiServices.Find returns an entry for the current
      // provider.
      var service = ApiServices.Find(Provider);
      if (service is not null)
      {
         _body.Children.Add(Ui.Row(
            8,
            Ui.Text("Need a key?", "muted", "small"),
            Ui.Link(service.KeyPage.Replace("https://", string.Empty), "ModelKeyPage", () => OpenPage(service.KeyPage, "Go to " + service.KeyPage + " yourself."))));
      }
      if (Provider == "custom")
      {
         _body.Children.Add(Ui.Text("Address", "label"));
         // The custom address reuses the _endpoint box from the local path, so the address is kept
         // when the user switches between the two steps.
         _endpoint.Watermark = "https://api.example.org/v1";
         _body.Children.Add(_endpoint);
      }
      _body.Children.Add(Ui.Text("API key", "label"));
      // A saved key is only reported, never shown. The link swaps in an empty key box for a new
      // key.
      if (KeySaved && !_replaceKey)
      {
         var saved = Ui.Row(
            10,
            Ui.Text("key saved ✓", "strong"),
            Ui.Link("use another key", "ModelKeyReplace", () =>
         {
            _replaceKey = true;
            Render();
         }));
         AutomationProperties.SetAutomationId(saved, "ModelKeySaved");
         _body.Children.Add(saved);
      }
      else
      {
         _body.Children.Add(_key);
      }
      _body.Children.Add(Ui.Text("Models", "label"));
      if (IsOpenRouter)
      {
         CatalogPicker();
      }
      else
      {
         ServicePicker();
      }
      _body.Children.Add(Ui.Wrap(
         "Or type a model id yourself:", "muted", "small"));
      _body.Children.Add(_model);
      _body.Children.Add(_picked);
      _body.Children.Add(Ui.Text("Label", "label"));
      _body.Children.Add(_label);
      _body.Children.Add(Ui.Wrap(
         "A label names one model; with several ticked each keeps its own name.", "muted", "small"));
      UpdatePicked();
   }

   // OpenRouter's public catalog.
   private void CatalogPicker()
   {
      // When the catalog is not loaded, no picker is shown, and the typed model id is the only way
      // to choose.
      if (!_w.Engine.Catalog.Loaded)
      {
         _body.Children.Add(Ui.Wrap(
            "The list of models is not loaded yet (the wallet reads it from OpenRouter once a day). Type a model id below, or try again in a minute.", "muted", "small"));
         return;
      }
      // Filters: all models, cheap ones or free ones.
      var tabs = Ui.Row(
         6,
         Ui.Button("All", _catalogFilter == CatalogFilter.Any ? "allow" : "deny", "CatalogAll", () =>
         {
            _catalogFilter = CatalogFilter.Any;
            Render();
         }, "small"),
         Ui.Button("Cheap", _catalogFilter == CatalogFilter.Cheap ? "allow" : "deny", "CatalogCheap", () =>
         {
            _catalogFilter = CatalogFilter.Cheap;
            Render();
         }, "small"),
         Ui.Button("Free", _catalogFilter == CatalogFilter.Free ? "allow" : "deny", "CatalogFree", () =>
         {
            _catalogFilter = CatalogFilter.Free;
            Render();
         }, "small"));
      _body.Children.Add(tabs);
      _body.Children.Add(_filter);
      _body.Children.Add(_picker);
      FillPicker();
   }

   // A provider's own list (OpenAI, Together AI and the like): fetched with the
   // key on demand and remembered only in this window.
   private void ServicePicker()
   {
      // The button label moves from "Show" to "Reload" once a list is held, and it reads
      // "Loading…" while a fetch runs.
      var load = Ui.Button(
         _fetching ? "Loading…" : _serviceModels.Count > 0 ? "Reload the list" : "Show this provider's models",
         "deny",
         "ModelsFetch",
         FetchServiceModels,
         "small");
      // A fetch needs a key, either typed or saved.
      load.IsEnabled = !_fetching && ActiveKey() is not null;
      _body.Children.Add(load);
      if (_serviceModels.Count > 0)
      {
         _body.Children.Add(_filter);
         _body.Children.Add(_picker);
         FillPicker();
      }
      else if (ActiveKey() is null)
      {
         _body.Children.Add(Ui.Wrap("Paste the key to see the models the provider offers.", "muted", "small"));
      }
   }

   private async void FetchServiceModels()
   {
      var key = ActiveKey();
      if (key is null)
      {
         return;
      }
      // A built-in provider's own address, else the typed one.
      var baseUrl = ApiServices.Find(Provider)?.BaseUrl ?? _endpoint.Text?.Trim() ?? string.Empty;
      _fetching = true;
      _result.Text = string.Empty;
      // Setting _fetching and rendering disables the button before the await, so it cannot start a
      // second fetch.
      Render();
      try
      {
         // ConfigureAwait(true) resumes on the UI thread, which the control updates after the
         // await require.
         var models = await ServiceModels.ListAsync(_w.Sources.TextHttp, baseUrl, key, System.Threading.CancellationToken.None).ConfigureAwait(true);
         _serviceModels = models.ToList();
         _result.Text = models.Count == 0 ? "The provider listed no models. Type a model id below." : string.Empty;
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
         // Long messages are cut to 117 characters plus an ellipsis. For example, a 200-character
         // message is shown as 118 characters.
         _result.Text =
            "Could not read the provider's list: " + (error.Message.Length > 120 ? error.Message[..117] + "…" : error.Message)
            + ". You can still type a model id.";
      }
      finally
      {
         // This runs on success and failure alike, so the button always returns to its enabled
         // label.
         _fetching = false;
         Render();
      }
   }

   private void FillPicker()
   {
      _picker.Children.Clear();
      var query = _filter.Text?.Trim() ?? string.Empty;
      var rows = new List<(string Id, string Title, string Detail)>();
      if (IsOpenRouter)
      {
         // Existing source ids are read once per refill. A catalog model counts as added when a
         // source with the id "openrouter:" plus the model id exists.
         var added = _w.Store.Read(settings => settings.Sources.Select(x => x.Id).ToHashSet(StringComparer.Ordinal));
         foreach (var model in _w.Engine.Catalog.Search(query, _catalogFilter))
         {
            // The cost shown is at least 0.000001, so a zero or tiny nonzero price still shows a
            // number. The context size uses integer division, so a length of 131072 shows as "131k
            // context".
            var cost = model.Free
               ? "free"
               : model.TypicalAnswerCost is decimal amount
                  ? "about " + Money.Show(Math.Max(0.000001m, amount)) + " an answer"
                  : "price unknown";
            if (added.Contains("openrouter:" + model.Id))
            {
               cost += " · already added";
            }
            rows.Add((model.Id, ModelNames.Display(model.Id, model.Name), cost + (model.ContextLength > 0 ? " · " + (model.ContextLength / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "k context" : string.Empty)));
         }
      }
      else
      {
         // Provider lists are matched by a case-insensitive substring and capped at the first 40
         // matches.
         foreach (var id in _serviceModels
            .Where(id => query.Length == 0 || id.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(40))
         {
            rows.Add((id, id, string.Empty));
         }
      }
      if (rows.Count == 0)
      {
         _picker.Children.Add(Ui.Wrap("No model matches. Try fewer words, or type a model id below.", "muted", "small"));
      }
      foreach (var (id, title, detail) in rows)
      {
         var box = new CheckBox
         {
            IsChecked = _chosen.Contains(id),
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top
         };
         // The automation id carries the model id, so each row has its own distinct id.
         AutomationProperties.SetAutomationId(box, "PickModel-" + id);
         AutomationProperties.SetName(box, title + (detail.Length > 0 ? ", " + detail : string.Empty));
         // Ticking only updates the set, the summary and the buttons. It does not reset the test
         // result.
         box.IsCheckedChanged += (_, _) =>
         {
            if (box.IsChecked == true)
            {
               _chosen.Add(id);
            }
            else
            {
               _chosen.Remove(id);
            }
            UpdatePicked();
            UpdateButtons();
         };
         var text = new StackPanel { Spacing = 1, Margin = new Thickness(8, 0, 0, 0) };
         text.Children.Add(Ui.Wrap(title, "strong"));
         // The second line appears only when it adds something: the raw id when it differs from
         // the title, and the cost detail when present. Provider-list rows have neither, so they
         // show the title alone.
         if (id != title || detail.Length > 0)
         {
            text.Children.Add(Ui.Wrap((id != title ? id : string.Empty) + (id != title && detail.Length > 0 ? " · " : string.Empty) + detail, "muted", "small"));
         }
         _picker.Children.Add(Ui.Columns("Auto,*", box, text));
      }
   }

   // What will be added: every ticked model, plus whatever is typed below.
   private List<string> Chosen()
   {
      // Ticked ids come first, in the set's order. A typed id is appended unless it is already
      // ticked. Draft and Save use the first entry as the single model.
      var list = _chosen.ToList();
      var typed = _model.Text?.Trim();
      if (!string.IsNullOrEmpty(typed) && !list.Contains(typed, StringComparer.Ordinal))
      {
         list.Add(typed);
      }
      return list;
   }

   /// <summary>
   /// For example, six ids produce "6 models will be added: a, b, c, d and 2 more."
   /// </summary>
   private void UpdatePicked()
   {
      var ids = Chosen();
      _picked.Text = ids.Count == 0
         ? "Nothing chosen yet."
         : ids.Count + (ids.Count == 1 ? " model" : " models") + " will be added: "
            + string.Join(", ", ids.Take(4)) + (ids.Count > 4 ? " and " + (ids.Count - 4) + " more" : string.Empty) + ".";
   }

   private async Task ScanAsync()
   {
      // A scan already in flight makes new calls return at once.
      if (_scanning)
      {
         return;
      }
      _scanning = true;
      Render();
      var scanNumber = ++_scanNumber;
      // A watchdog for this scan: if the scan is still current and unsettled after five seconds,
      // it shows an empty runtime list and marks the scan done.
      DispatcherTimer.RunOnce(
         () =>
         {
            if (!_scanning || scanNumber != _scanNumber)
            {
               return;
            }
            _runtimes = new List<RegistryRuntimeInfo>();
            _scanning = false;
            _scanned = true;
            Render();
         },
         TimeSpan.FromSeconds(5));
      IReadOnlyList<RegistryRuntimeInfo> runtimes;
      try
      {
         // A running program is a localhost answer; a stopped one refuses at once.
         // The deadline reports a stalled probe instead of leaving the window busy.
         var scan = Task.Run(() => _w.Registry.ListRuntimesAsync(System.Threading.CancellationToken.None));
         runtimes = await Task.WhenAny(scan, Task.Delay(TimeSpan.FromSeconds(4))) == scan
            ? await scan
            : Array.Empty<RegistryRuntimeInfo>();
      }
      catch
      {
         // A probe that throws is treated as finding no runtimes.
         runtimes = Array.Empty<RegistryRuntimeInfo>();
      }
      // Results go back to the UI thread and are dropped when a newer scan has started since this
      // one.
      DesktopUi.PostSafe(() =>
      {
         if (scanNumber != _scanNumber)
         {
            return;
         }
         _runtimes = runtimes.ToList();
         _scanning = false;
         _scanned = true;
         Render();
      });
   }

   /// <summary>
   /// The scan runs without being awaited. ScanObservedAsync catches its exceptions and logs them.
   /// </summary>
   private void StartScan() => _ = ScanObservedAsync();

   private async Task ScanObservedAsync()
   {
      try
      {
         await ScanAsync().ConfigureAwait(true);
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
         // After logging, the UI is unlocked from the UI thread and asked to try again, so the
         // window does not stay stuck on "Scanning…".
         ErrorLog.Write(WalletPaths.Home, error);
         DesktopUi.PostSafe(() =>
         {
            _scanning = false;
            _result.Text = "The runtime scan failed. Try again.";
            Render();
         });
      }
   }

   /// <summary>
   /// Refills the model combo for the selected runtime, filtered by the search text against each
   /// model's name, or its id when the name is null.
   /// </summary>
   private void PopulateModels()
   {
      var runtime = (_runtime.SelectedItem as ComboBoxItem)?.Tag as RegistryRuntimeInfo;
      _runtimeModel.Items.Clear();
      if (runtime is null)
      {
         return;
      }
      var query = _search.Text?.Trim() ?? string.Empty;
      var speech = SelectedSkill() == "audio.transcribe";
      // Matching models first: a speech model should not hide in the middle of
      // a page of chat models.
      foreach (var model in runtime.Models
         .Where(m => query.Length == 0 || (m.Name ?? m.Id).Contains(query, StringComparison.OrdinalIgnoreCase))
         .OrderByDescending(m => speech && LooksLikeSpeechModel(m.Id)))
      {
         _runtimeModel.Items.Add(new ComboBoxItem
         {
            Content = model.Name is null ? model.Id : model.Name + "  ·  " + model.Id,
            Tag = model
         });
      }
      if (_runtimeModel.Items.Count > 0)
      {
         // Selecting the first entry fires SelectRuntimeModel, so the model and endpoint boxes
         // follow.
         _runtimeModel.SelectedIndex = 0;
      }
   }

   private void SelectRuntime()
   {
      PopulateModels();
      SelectRuntimeModel();
   }

   private void SelectRuntimeModel()
   {
      // A stopped runtime leaves the endpoint and model boxes as they are, because a stopped
      // runtime cannot answer a test.
      if ((_runtime.SelectedItem as ComboBoxItem)?.Tag is not RegistryRuntimeInfo runtime || !runtime.Running)
      {
         return;
      }
      _endpoint.Text = runtime.Kind == "ollama"
         ? runtime.Endpoint.TrimEnd('/') + "/v1"
         : runtime.Endpoint;
      if ((_runtimeModel.SelectedItem as ComboBoxItem)?.Tag is RuntimeModel model)
      {
         _model.Text = model.Id;
      }
      UpdateSuggestion();
      UpdateButtons();
   }

   // The skill the model is added for.
   private string SelectedSkill() =>
      (_skill.SelectedItem as ComboBoxItem)?.Tag as string ?? "text.generate";

   // Speech models usually say so in their id.
   private static bool LooksLikeSpeechModel(string id) =>
      new[] { "asr", "whisper", "speech", "voxtral", "parakeet", "canary", "audio" }
         .Any(word => id.Contains(word, StringComparison.OrdinalIgnoreCase));

   private void UpdateSuggestion()
   {
      if (SelectedSkill() == "audio.transcribe")
      {
         _suggestion.Text = _local
            ? "Pick a speech model that the program has loaded, for example Qwen3-ASR in Llama. The test sends it a short sound. Leave Languages empty to take any language."
            : "A paid speech model needs no setup here: add your OpenRouter key on the Sources page, under Paid speech.";
         return;
      }
      // The Qwen hint shows only when the languages box is an empty string. A null text does not
      // match, because the null-conditional comparison is then false.
      if (_languages.Text?.Length == 0 && (_model.Text?.Contains("qwen", StringComparison.OrdinalIgnoreCase) ?? false))
      {
         _suggestion.Text = "Suggested because it is local and free. For Russian, a Qwen model is a good first try.";
         return;
      }
      _suggestion.Text = string.Empty;
   }

   private SourceDraft Draft(string model = null)
   {
      // When no model is passed, local drafts take the typed model and API drafts take the first
      // chosen one.
      model ??= _local ? _model.Text?.Trim() : Chosen().FirstOrDefault();
      if (_local)
      {
         // Local drafts use the selected runtime's kind and the chosen skill. API drafts always
         // use text generation, and only the "api" kind carries the provider id.
         return new SourceDraft(GuessKind(), model, _endpoint.Text?.Trim(), new[] { SelectedSkill() }, ParseLanguages(), _label.Text?.Trim(), null);
      }
      if (IsOpenRouter)
      {
         return new SourceDraft(OpenRouterId, model, "https://openrouter.ai/api/v1", new[] { "text.generate" }, ParseLanguages(), _label.Text?.Trim(), null);
      }
      var service = ApiServices.Find(Provider);
      // A custom provider has no ApiServices entry, so its typed address becomes the endpoint.
      return new SourceDraft("api", model, service?.BaseUrl ?? _endpoint.Text?.Trim(), new[] { "text.generate" }, ParseLanguages(), _label.Text?.Trim(), Provider);
   }

   /// <summary>
   /// Falls back to "openai-compatible" when no runtime is selected, for example when an address is
   /// typed by hand.
   /// </summary>
   private string GuessKind() =>
      (_runtime.SelectedItem as ComboBoxItem)?.Tag is RegistryRuntimeInfo runtime
         ? runtime.Kind
         : "openai-compatible";

   private IReadOnlyList<string> ParseLanguages()
   {
      // Splits on commas, trims each entry, maps it through Vocabulary.PrimaryLanguage, drops
      // entries that map to null, and removes duplicates. So "ru, en, ru" gives two entries.
      return (_languages.Text ?? string.Empty)
         .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
         .Select(Vocabulary.PrimaryLanguage)
         .Where(x => x is not null)
         .Distinct(StringComparer.Ordinal)
         .ToArray();
   }

   private async void Test()
   {
      _test.IsEnabled = false;
      _result.Text = SelectedSkill() == "audio.transcribe" && _local
         ? "Testing… the first test can take a minute while the program loads the model."
         : "Testing…";
      try
      {
         // A new source tests its draft with the typed key, or none for local. An edited source is
         // tested by its stored id instead.
         var result = _editingId is null
            ? await _w.Registry.TestDraftAsync(Draft(), true, _local ? null : _key.Text).ConfigureAwait(true)
            : await _w.Registry.TestSourceAsync(_editingId, true).ConfigureAwait(true);
         _tested = result.Ok;
         _result.Text = result.Message;
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
         _tested = false;
         // Errors are cut to 157 characters plus an ellipsis when they are longer than 160.
         _result.Text = "Test failed: " + (error.Message.Length > 160 ? error.Message[..157] + "…" : error.Message);
      }
      finally
      {
         // The finally block enables Test again whatever the outcome and recomputes Save from the
         // new _tested.
         _test.IsEnabled = true;
         UpdateButtons();
      }
   }

   private void Save()
   {
      var added = new List<string>();
      RegistryOperationResult result;
      if (_editingId is not null)
      {
         // One model, changed in place; its label and languages with it.
         var model = _local ? _model.Text?.Trim() : Chosen().FirstOrDefault() ?? _model.Text?.Trim();
         var draft = Draft(model);
         result = _w.Registry.UpdateSource(_editingId, new SourceUpdate(draft.Kind, draft.Model, draft.Endpoint, draft.Skills, draft.Languages, draft.Label), "you in the window");
         if (result.Ok)
         {
            added.Add(result.Id ?? _editingId);
            if (!_local && !string.IsNullOrWhiteSpace(_key.Text))
            {
               // A new key typed during an edit is stored through the edited source. If storing
               // fails, that failure becomes the result.
               var keyResult = _w.Registry.SetApiKeyAsync(added[0], _key.Text, "you in the window", false, true).GetAwaiter().GetResult();
               if (!keyResult.Ok)
               {
                  result = keyResult;
               }
            }
         }
      }
      else if (_local)
      {
         result = _w.Registry.AddSource(Draft(), "you in the window");
         if (result.Ok)
         {
            added.Add(result.Id);
         }
      }
      else
      {
         // Every tick becomes its own source; one bad model never blocks the rest.
         var failures = new List<string>();
         var skipped = 0;
         result = RegistryOperationResult.Failure("Nothing was added.");
         foreach (var model in Chosen())
         {
            var outcome = _w.Registry.AddSource(Draft(model), "you in the window");
            if (!outcome.Ok)
            {
               skipped++;
               failures.Add(model + ": " + outcome.Message);
               continue;
            }
            added.Add(outcome.Id);
            result = outcome;
         }
         // The freshly typed key is saved once, through the first added model,
         // and serves every model behind the same provider.
         if (added.Count > 0 && !string.IsNullOrWhiteSpace(_key.Text))
         {
            // The key is stored once, through the first added source, and only when a key was
            // typed.
            var keyResult = _w.Registry.SetApiKeyAsync(added[0], _key.Text, "you in the window", false, true).GetAwaiter().GetResult();
            if (!keyResult.Ok)
            {
               result = keyResult;
            }
         }
         if (added.Count > 0 && result.Ok)
         {
            // For example, three chosen with one rejected gives "Added 2 models; 1 could not be
            // added (id: reason)."
            result = RegistryOperationResult.Success(
               (added.Count == 1 ? "Added 1 model" : "Added " + added.Count + " models")
               + (skipped > 0 ? "; " + skipped + " could not be added (" + failures[0] + ")" : string.Empty) + ".",
               added[0]);
         }
         else if (failures.Count > 0)
         {
            // When nothing was added, the first two failure messages are joined.
            result = RegistryOperationResult.Failure(string.Join(" ", failures.Take(2)));
         }
      }
      // The known-as name is written only for a single local text-generation source. An empty box
      // stores null.
      if (result.Ok && _local && added.Count == 1 && SelectedSkill() == "text.generate")
      {
         // The familiar name that site paths ask for (google/gemma-3-1b-it), kept
         // apart from the local name the runtime logs.
         var known = _knownAs.Text?.Trim();
         _w.Store.Update(settings => settings.Source(added[0]).ModelId = string.IsNullOrWhiteSpace(known) ? null : known);
      }
      // The typed key is cleared whatever the outcome. On success the window closes half a second
      // later, leaving the message readable.
      _key.Text = string.Empty;
      _result.Text = result.Message;
      if (result.Ok)
      {
         DispatcherTimer.RunOnce(Close, TimeSpan.FromMilliseconds(500));
      }
      else
      {
         UpdateButtons();
      }
   }

   private void UpdateButtons()
   {
      // A local source needs a model and an endpoint to test, and also a passing test to save.
      if (_local)
      {
         var ready = !string.IsNullOrWhiteSpace(_model.Text) && !string.IsNullOrWhiteSpace(_endpoint.Text) && _tested;
         _save.IsEnabled = ready;
         _test.IsEnabled = !string.IsNullOrWhiteSpace(_model.Text) && !string.IsNullOrWhiteSpace(_endpoint.Text);
         return;
      }
      var hasModel = Chosen().Count > 0;
      // An edit counts as having a key even when none is typed or saved, since the source is
      // tested by its id.
      var hasKey = !string.IsNullOrWhiteSpace(_key.Text) || KeySaved || _editingId is not null;
      // The custom provider is the only one without a built-in address.
      var hasAddress = Provider != "custom" || !string.IsNullOrWhiteSpace(_endpoint.Text);
      _save.IsEnabled = hasModel && hasKey && hasAddress && _tested;
      _test.IsEnabled = hasModel && hasKey && hasAddress;
      // Refreshes the "will be added" summary so it tracks typed model ids.
      if (_picked is not null)
      {
         UpdatePicked();
      }
   }
}
