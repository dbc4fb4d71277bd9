/*
 * Builds the Avalonia window that asks the user whether an agent caller may manage the wallet. It
 * lays out the parent program the wallet observed, what the agent can do, an optional Full access
 * checkbox, and the Allow, Not now and Block controls. The buttons, the Escape key and closing the
 * window all complete one shared TaskCompletionSource. The first answer wins, and any later one is
 * ignored. Callers await Result, and closing without choosing yields NotNow without Full access.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Calrizo.Wallet.Registry;
using System;
using System.Threading.Tasks;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The consent window shown when an agent/MCP caller asks to manage the wallet.
/// It shows the parent program the wallet observed, or says plainly that it could
/// not see it. The user's choice, including optional Full access, is returned
/// through <see cref="Result"/>.
/// </summary>
internal sealed class AgentConsentWindow : Window
{
    /// <summary>
    /// RunContinuationsAsynchronously makes code awaiting Result resume later, rather than inline
    /// inside TrySetResult on the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource<AgentConsentAnswer> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CheckBox _full;
    /// <summary>
    /// Set by the Closed handler so that Answer does not post a second Close for a window that is
    /// already gone.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// waitingCount may be null. In that case waiting counts as 0 and no "more waiting" text
    /// appears.
    /// </summary>
    public AgentConsentWindow(AgentConsentModel model, Func<int> waitingCount = null!)
    {
        _full = new CheckBox { Content = "Full access (sites, limits, built-in sources, agent-supplied keys)", IsChecked = false };

        Title = "Let an agent manage the wallet";
        Width = 540; MinWidth = 480; Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        WindowLayout.Prepare(this, 360);

        var request = Ui.Runs((model.Identity.Name, true), (" wants to manage your wallet", false));
        AutomationProperties.SetName(request, model.Identity.Name + " wants to manage your wallet");

        // When no parent path was observed, the window states the unknown parent in words instead
        // of leaving the field empty.
        var started = model.Identity.ObservedParentPath
            ?? "unknown parent: the wallet could not see which program started the bridge";
        var requester = Ui.Column(3,
            Ui.Text("Started by:", "strong"),
            Ui.Box("field", Ui.Wrap(started, "mono", "small")),
            Ui.Text("Observed by the wallet", "muted", "small"),
            request,
            Ui.Text("First connection", "muted", "small"));

        // When the parent is not an interpreter, an empty small text fills this slot in the body
        // column.
        var interpreter = model.Identity.ParentIsInterpreter
            ? Ui.Wrap("This program runs other programs; anything started through it will share this approval. Full access is not offered on this first connection; you can turn it on later in Settings → My MCP.", "muted", "small")
            : Ui.Text(string.Empty, "small");
        // When Full access is not allowed, the checkbox is hidden and stays unchecked, so Answer
        // can never report Full access.
        _full.IsVisible = model.FullAccessAllowed;
        var fullCopy = model.FullAccessAllowed
            ? "Without Full access it cannot see site names, change site access or limits, switch built-in sources, or supply or remove API keys. Even with Full access, no tool lets it allow a site, approve a paid call or approve another agent."
            : null;

        // The count includes this request. For example, 3 waiting shows "2 more waiting.", while 1
        // or 0 shows nothing.
        var waiting = waitingCount?.Invoke() ?? 0;
        var body = Ui.Column(12,
            Ui.Row(12, Ui.Tile(Ui.Screen, 38, "Sign"), requester),
            Ui.Wrap("It can manage sources and routes (you confirm any source on another computer).", "muted"),
            Ui.Wrap("It can ask you to type an API key into the wallet; the wallet never sends a key back to it.", "muted"),
            Ui.Wrap("It can read the activity log (site names only with Full access).", "muted"),
            fullCopy == null ? Ui.Text(string.Empty, "small") : Ui.Wrap(fullCopy, "muted"),
            _full,
            interpreter,
            Ui.Wrap((waiting > 1 ? $"{waiting - 1} more waiting. " : "") + "The wallet identifies this agent by the parent program it observed. Another program you run can start the same bridge, so allow only agents you trust. You can change Full access or Revoke it later in Settings.", "muted", "small"));
        body.Margin = new Thickness(26, 24, 26, 18);

        var allow = Ui.Button("Allow", "allow", "AgentAllow", () => Answer(AgentConsentDecision.Allow), "small");
        var notNow = Ui.Button("Not now", "deny", "AgentNotNow", () => Answer(AgentConsentDecision.NotNow), "small");
        var block = Ui.Link("Block", "AgentBlock", () => Answer(AgentConsentDecision.Block));
        block.HorizontalAlignment = HorizontalAlignment.Right;
        var footer = Ui.Columns("Auto,*,Auto", Ui.Row(8, allow, notNow), block);
        footer.Margin = new Thickness(26, 0, 26, 22);

        Content = Ui.Column(0, WindowLayout.Body(this, body, 105, 360), footer);
        KeyDown += (_, e) =>
        {
            // Escape counts as Not now. Enter and Space are marked handled, which stops those key
            // events from routing further.
            if (e.Key == Avalonia.Input.Key.Escape) { Answer(AgentConsentDecision.NotNow); return; }
            if (e.Key == Avalonia.Input.Key.Enter || e.Key == Avalonia.Input.Key.Space) e.Handled = true;
        };
        Opened += (_, _) => { Activate(); Focus(); };
        // Covers closing by the title bar or any other route. If an answer was already set,
        // TrySetResult leaves it unchanged.
        Closed += (_, _) => { _closed = true; _answer.TrySetResult(new(AgentConsentDecision.NotNow, false)); };
    }

    public Task<AgentConsentAnswer> Result => _answer.Task;

    private void Answer(AgentConsentDecision decision)
    {
        // Full access is true only for Allow with the box checked. For example, Block with the box
        // checked gives (Block, false).
        _answer.TrySetResult(new(decision, decision == AgentConsentDecision.Allow && _full.IsChecked == true));
        // Close is posted rather than called directly, and it is skipped once the Closed event has
        // already run.
        if (!_closed)
            DesktopUi.PostSafe(Close);
    }
}
