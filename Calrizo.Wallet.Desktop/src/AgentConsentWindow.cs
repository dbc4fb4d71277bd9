using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Calrizo.Wallet.Registry;

namespace Calrizo.Wallet.Desktop;

/// <summary>The sheet that asks the user to allow an agent: what it claims, what it can do
/// or must refuse, Full access (plain, unticked, explained), and the warning that another
/// program run through the same bridge inherits this approval. Resolves with the user's
/// answer; closing it un-acted counts as "Not now", the safe one.</summary>
internal sealed class AgentConsentWindow : Window
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result does not run inside the button or
    /// Closed handler that set it.
    /// </summary>
    private readonly TaskCompletionSource<AgentConsentAnswer> _answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Starts unticked so Full access needs an explicit choice.
    /// </summary>
    private readonly CheckBox _full = new CheckBox
    {
        Content = "Full access (sites, limits, built-in sources, agent-supplied keys)",
        IsChecked = false,
    };
    private bool _closed;

    /// <summary>The sheet for one consent request. `FullAccessAllowed` comes from the
    /// model: the checkbox is hidden when it is false, so Allow without Full access is the
    /// only allow. `waitingCount`, when given, says how many requests are queued.</summary>
    public AgentConsentWindow(AgentConsentModel model, Func<int>? waitingCount = null)
    {
        Title = "Connect an AI agent";
        Width = 540;
        MinWidth = 480;
        Background = Avalonia.Media.Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        WindowLayout.Prepare(this, 360);

        var heading = Ui.Runs(
            (model.Identity.Name, true),
            (" wants to manage your wallet", false));
        AutomationProperties.SetName(heading, model.Identity.Name + " wants to manage your wallet");
        var parent = model.Identity.ObservedParentPath
            ?? "unknown parent: the wallet could not see which program started the bridge";
        var who = Ui.Column(3,
            Ui.Text("Started by:", "strong"),
            Ui.Box("field", Ui.Wrap(parent, "mono", "small")),
            Ui.Text("Observed by the wallet", "muted", "small"),
            heading,
            Ui.Text("First connection", "muted", "small"));
        var parentWarning = model.Identity.ParentIsInterpreter
            ? Ui.Wrap("This program runs other programs; anything started through it will share this approval. Full access is not offered on this first connection; you can turn it on later in Settings → Agents.", "muted", "small")
            : Ui.Text("", "small");
        // When the model forbids Full access the box is hidden and stays unticked, so Answer can
        // only report false.
        _full.IsVisible = model.FullAccessAllowed;
        var fullCaption = model.FullAccessAllowed
            ? "Without Full access it cannot see site names, change site access or limits, switch built-in sources, or supply or remove API keys. Even with Full access, no tool lets it allow a site, approve a paid call or approve another agent."
            : null;
        var body = Ui.Column(12,
            Ui.Row(12, Ui.Tile("M3,4 L21,4 L21,16 L3,16 Z M8,20 L16,20 M12,16 L12,20", 38, "Sign"), who),
            Ui.Wrap("It can manage sources and routes (you confirm any source on another computer).", "muted"),
            Ui.Wrap("It can ask you to type an API key into the wallet; the wallet never sends a key back to it.", "muted"),
            Ui.Wrap("It can read the activity log (site names only with Full access).", "muted"),
            fullCaption is null ? Ui.Text("", "small") : Ui.Wrap(fullCaption, "muted"),
            _full,
            parentWarning,
            Ui.Wrap((waitingCount?.Invoke() is int waiting and > 1
                    ? (waiting - 1) + " more waiting. " : "")
                + "The wallet identifies this agent by the parent program it observed. Another "
                + "program you run can start the same bridge, so allow only agents you trust. You "
                + "can change Full access or Revoke it later in Settings.", "muted", "small"));
        body.Margin = new Thickness(26, 24, 26, 18);
        var allow = Ui.Button("Allow", "allow", "AgentAllow", () => Answer(AgentConsentDecision.Allow), "small");
        var notNow = Ui.Button("Not now", "deny", "AgentNotNow", () => Answer(AgentConsentDecision.NotNow), "small");
        var block = Ui.Link("Block", "AgentBlock",
            () => Answer(AgentConsentDecision.Block));
        // Choices on the left, Block alone on the right.
        block.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        var buttons = Ui.Columns("Auto,*,Auto",
            Ui.Row(8, allow, notNow),
            block);
        buttons.Margin = new Thickness(26, 0, 26, 22);
        Content = Ui.Column(0,
            WindowLayout.Body(this, body, 105, 360),
            buttons);

        KeyDown += (_, e) =>
        {
            // Escape is the same as Not now, never Block or Allow.
            if (e.Key == Key.Escape) Answer(AgentConsentDecision.NotNow);
            // Enter and Space are swallowed so a held or stray key cannot press the focused Allow
            // button; the user must click or tab deliberately.
            if (e.Key is Key.Enter or Key.Space) e.Handled = true;
        };
        Opened += (_, _) =>
        {
            // Brings the sheet to the front so the request is not hidden behind other windows.
            Activate();
            Focus();
        };
        // Closing by any route resolves the task. If no button was used, the result is Not now
        // without Full access, so an awaiting caller never hangs.
        Closed += (_, _) =>
        {
            _closed = true;
            _answer.TrySetResult(new AgentConsentAnswer(
                AgentConsentDecision.NotNow, false));
        };
    }

    /// <summary>Resolves with the decision and the Full access choice.</summary>
    public Task<AgentConsentAnswer> Result => _answer.Task;

    private void Answer(AgentConsentDecision decision)
    {
        // First answer wins: TrySetResult ignores any later call, so a second click, Escape after
        // Allow, or the Closed handler cannot overwrite the decision. Full access counts only with
        // Allow and a ticked box; an indeterminate or hidden box yields false.
        _answer.TrySetResult(new AgentConsentAnswer(
            decision,
            decision == AgentConsentDecision.Allow && _full.IsChecked == true));
        // Close is posted rather than called here, so the click or key handler returns first; the
        // _closed check avoids closing a window that is already gone.
        if (!_closed) DesktopUi.PostSafe(Close);
    }
}
