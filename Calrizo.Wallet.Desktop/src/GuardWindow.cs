using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Guard;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The decision before the agent is given any text: what the site says it will ask, what the
/// guard noticed reading the request, and the one road to the agent. Closing it counts as
/// refusing.
/// </summary>
internal sealed class GuardWindow : Window
{
    /// <summary>
    /// Continuations of Result never run inline inside the click or the Closed handler that
    /// completes the task.
    /// </summary>
    readonly TaskCompletionSource<GuardAnswer> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    bool _closed;

    public GuardWindow(GuardPrompt model, Func<int>? waitingCount = null)
    {
        Title = model.ForPurpose ? "Give your agent to this site?" : "Your agent: a request was held";
        Width = 580;
        MinWidth = 520;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = true; // the purpose and the findings can run long, and a fixed height hides the buttons
        // Topmost keeps the decision above other windows, since the request waits on it.
        Topmost = true;
        WindowLayout.Prepare(this, minimumBodyHeight: 300);

        var headline = Ui.Runs((model.Host, true),
            (model.ForPurpose
                ? $" wants to use your agent {model.Agent}."
                : " asked your agent something that the guard held back.", false));
        AutomationProperties.SetName(headline, model.ForPurpose
            ? $"{model.Host} wants to use your agent"
            : $"{model.Host} asked your agent something that the guard held back");

        var question = Ui.Column(3,
            Ui.Text(model.ForPurpose ? "What the site says it will ask your agent:" : "What the site said it is for:", "strong"),
            Ui.Box("field", Ui.Wrap(model.Purpose, "small")));
        var findings = Ui.Column(3, Ui.Text("What the guard noticed:", "strong"));
        foreach (var finding in model.Findings)
        {
            // A "too_long" finding shows no percentage. Every other finding shows its percent in
            // brackets.
            var line = Ui.Wrap($"• {finding.Label}{(finding.Question == "too_long" ? "" : $" ({finding.Percent})")}", "small");
            // Each finding gets an automation id from its question, for example
            // "GuardFinding-too_long".
            AutomationProperties.SetAutomationId(line, $"GuardFinding-{finding.Question}");
            findings.Children.Add(line);
        }

        var sections = new List<Control>
        {
            // A grid column bounds the headline, so it wraps instead of running past the window's edge.
            Ui.Columns("Auto,12,*", Ui.Tile(Ui.Screen, 38, "Sign"), new Panel(), headline),
            question
        };
        var request = model.Request;
        // With no request text, the "What the site sent" section is left out.
        if (request is not null)
        {
            var formatted = Ui.Wrap(request, "mono", "small");
            AutomationProperties.SetAutomationId(formatted, "GuardRequest");
            sections.Add(Ui.Column(3,
                Ui.Text("What the site sent:", "strong"),
                Ui.Box("field", new ScrollViewer { Content = formatted, MaxHeight = 150, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled })));
        }

        sections.Add(findings);
        // The count includes this window, so only the others are named.
        var queued = waitingCount?.Invoke() ?? 0;
        var queueNote = queued > 1 ? $"{queued - 1} more waiting. " : string.Empty;

        // The box is never pre-checked: trusting a site takes a deliberate tick here.
        var trust = new CheckBox
        {
            Content = Ui.Wrap("Always allow this site: the guard stops checking its requests to my agent (undo it in Sites)", "small"),
            FontSize = 13
        };
        AutomationProperties.SetAutomationId(trust, "GuardTrust");
        AutomationProperties.SetName(trust, "Always allow this site");
        trust.Margin = new Thickness(26, 4, 26, 10);

        var body = Ui.Column(12, [.. sections]);
        body.Children.Add(Ui.Wrap(
            queueNote + (model.ForPurpose
                ? "The guard only reads: it is a small model that answers yes or no, and it can be wrong. Without your answer the agent is not given to the site."
                : "The guard only reads: it is a small model that answers yes or no, and it can be wrong. Without your answer the request is refused."),
            "muted", "small"));
        body.Margin = new Thickness(26, 24, 26, 16);
        var scrollableBody = WindowLayout.Body(this, body, desiredHeight: 150, minimumBodyHeight: 300);

        // The check box is read at click time. Trust is returned only when it is ticked and this
        // button is used. Escape, Refuse, take-away and closing never trust.
        var allow = Ui.Button(model.ForPurpose ? "Give it my agent" : "Let it through", "allow", "GuardAllow", () =>
            Answer(trust.IsChecked == true ? GuardAnswer.Trust : GuardAnswer.Allow), "small");
        var refuse = Ui.Button(model.ForPurpose ? "Do not give it" : "Refuse", "deny", "GuardRefuse", () => Answer(GuardAnswer.Refuse), "small");

        // The take-away link exists only for a held request, not for a purpose question.
        Control actions;
        if (model.ForPurpose)
        {
            actions = Ui.Row(8, allow, refuse);
        }
        else
        {
            var takeAway = Ui.Link("Refuse and take my agent away from this site", "GuardTakeAway", () => Answer(GuardAnswer.TakeAway));
            takeAway.HorizontalAlignment = HorizontalAlignment.Right;
            // The link gets a line of its own: beside the buttons it ran past the window's edge.
            actions = Ui.Column(10, Ui.Row(8, allow, refuse), takeAway);
        }

        actions.Margin = new Thickness(26, 0, 26, 22);
        // The trust box and buttons sit outside the scrolling body, so they stay visible however
        // long the body grows.
        Content = Ui.Column(0, scrollableBody, trust, actions);
        // Escape refuses; Enter and Space are marked handled.
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                e.Handled = true;
                Answer(GuardAnswer.Refuse);
            }
            else if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Space)
            {
                e.Handled = true;
            }
        };
        Opened += (_, _) =>
        {
            Activate();
            Focus();
        };
        Closed += (_, _) =>
        {
            // _closed is set first so a later Answer does not close again. Refuse here does
            // nothing if an answer already came.
            _closed = true;
            _answer.TrySetResult(GuardAnswer.Refuse);
        };
    }

    public Task<GuardAnswer> Result => _answer.Task;

    /// <summary>The first answer wins; closing the window without one refuses.</summary>
    void Answer(GuardAnswer value)
    {
        _answer.TrySetResult(value);
        if (!_closed)
        {
            // Close is posted so it runs after the current input event has finished.
            DesktopUi.PostSafe(Close);
        }
    }
}
