using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The "What it can do" part the model dialogs share: tick whether this model reads pictures,
/// hears audio, or draws pictures. The ticks become the input and output lists the settings
/// keep. A tick says only that the model can, not how much. What the model reports is the
/// machine's word; the row's Inputs/Outputs is your word, and yours wins.
/// </summary>
internal sealed class CanDoEditor
{
    private readonly Func<ModelFacts?> _facts;
    private readonly CheckBox _reads, _hears, _draws;
    private readonly TextBlock _known;

    public CanDoEditor(string idSuffix, IReadOnlyList<string>? inputs, IReadOnlyList<string>? outputs,
        Func<ModelFacts?> facts, Action changed)
    {
        _facts = facts;
        _reads = new CheckBox { Content = "Reads pictures" };
        _hears = new CheckBox { Content = "Hears audio" };
        _draws = new CheckBox { Content = "Draws pictures" };
        // Text goes through Ui.Wrap: an appended word that cannot fit becomes another whole line,
        // never forced into a cut letter.
        _known = Ui.Wrap("", "muted", "small");
        // A null list, or one without the entry, leaves the box unticked.
        _reads.IsChecked = inputs?.Contains("image") == true;
        _hears.IsChecked = inputs?.Contains("audio") == true;
        _draws.IsChecked = outputs?.Contains("image") == true;
        // Locators for UI automation: the checks are independent -
        // each is your plain word for one thing it can do.
        AutomationProperties.SetAutomationId(_reads, "CanReads-" + idSuffix);
        AutomationProperties.SetAutomationId(_hears, "CanHears-" + idSuffix);
        AutomationProperties.SetAutomationId(_draws, "CanDraws-" + idSuffix);
        AutomationProperties.SetAutomationId(_known, "CanKnown-" + idSuffix);
        // Subscribed only after the initial ticks are set, so loading the saved lists never raises
        // changed(). Each later toggle notifies the dialog first, then rewrites the known line.
        foreach (var box in new[] { _reads, _hears, _draws })
            box.IsCheckedChanged += (_, _) => { changed(); Refresh(); };
        // Wrapped, so nothing gets abbreviated however narrow the dialog gets.
        var checks = new WrapPanel();
        foreach (var box in new[] { _reads, _hears, _draws })
        {
            box.Margin = new Thickness(0, 0, 16, 2);
            checks.Children.Add(box);
        }

        View = Ui.Column(4, Ui.Text("What it can do", "label"),
            Ui.Wrap("Tick what you know about this model. A tick is your word and beats the public list's; "
                    + "leave them all unticked to say nothing.", "muted", "small"),
            checks, _known);
        // Fills the known line before any tick changes.
        Refresh();
    }

    /// <summary>The control the dialog places.</summary>
    public Control View { get; }

    /// <summary>What was decided: the input modalities to write, or null to leave the row alone.</summary>
    public List<string>? Inputs => _reads.IsChecked != true && _hears.IsChecked != true ? null
        : new List<string> { "text" }.Concat(_reads.IsChecked == true ? new[] { "image" } : [])
            .Concat(_hears.IsChecked == true ? new[] { "audio" } : []).ToList();

    /// <summary>What was decided: the output modalities to write, or null to leave the row alone.</summary>
    public List<string>? Outputs => _draws.IsChecked != true ? null : new List<string> { "text", "image" };

    /// <summary>The model's word: what the wallet already knows about the model, shown under the ticks.</summary>
    private void Refresh()
    {
        // The facts are asked for again on every refresh, so the line follows whatever the
        // delegate returns now; null shows an empty line.
        var facts = _facts();
        _known.Text = facts == null ? ""
            : "The wallet knows: " + Describe(facts) + ".";
    }

    /// <summary>The sentence the dialog shows. What the model says is spelled in the wallet's own
    /// plain words, put between the spans so they wrap - "reads image, audio · makes text, image".</summary>
    private static string Describe(ModelFacts facts) => "reads " + Words(facts.Input)
        + " · makes " + Words(facts.Output) + " · context " + (facts.ContextThousands is { } k ? k + "k" : "not known")
        + (facts.Runs is { } place ? " · runs on " + ModelFit.Place(place) : "");

    /// <summary>Folds these checks into the dialog's setting - shared, so the dialogs
    /// cannot drift apart on the rule: nothing ticked writes absence, the seam's "say nothing".</summary>
    public void WriteTo(SourceSetting setting)
    {
        // When nothing is ticked, null is written to both, clearing any lists the row held.
        // Ticking reads and hears gives ["text", "image", "audio"]; hears alone gives ["text",
        // "audio"]; draws gives outputs ["text", "image"].
        setting.Inputs = Inputs;
        setting.Outputs = Outputs;
    }

    /// <summary>
    /// A null list reads "not known"; each entry goes through ModelFit.Plain.
    /// </summary>
    internal static string Words(IReadOnlyList<string>? list)
        => list == null ? "not known" : string.Join(", ", list.Select(ModelFit.Plain));
}
