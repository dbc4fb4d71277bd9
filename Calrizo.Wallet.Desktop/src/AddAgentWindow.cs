/*
 * Collects a name, a program command and an optional model for a new agent, and checks them when
 * Add is pressed. The first failing check is shown in _result, and nothing is saved. When every
 * check passes, Add stores a new agent source, writes the change to the activity log, opens the
 * settings on the "myagents" page and closes. The id comes from the name, and only the command's
 * first word is looked up as a program.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Adds an agent program (Claude Code, or a launcher built on it) as a source. The program is
/// looked up where a login shell would find it before anything is saved; testing and removing it
/// are on the My agents page.
/// </summary>
internal sealed class AddAgentWindow : Window
{
    private readonly WalletServices _w;
    private readonly TextBox _name = new() { Text = "My agent" };
    private readonly TextBox _command = new() { Text = AgentFlavors.Claude };
    private readonly TextBox _model = new() { Watermark = "The agent's own choice" };
    /// <summary>
    /// Holds the problem Add found last; it starts empty.
    /// </summary>
    private readonly TextBlock _result = Ui.Wrap("", "muted", "small");

    public AddAgentWindow(WalletServices services)
    {
        _w = services;
        Title = "Add an agent";
        Width = 560; MinWidth = 480; Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Icon = Ui.AppIcon;
        WindowLayout.Prepare(this, 300);
        _command.Classes.Add("mono"); _model.Classes.Add("mono");
        AutomationProperties.SetAutomationId(_name, "AgentName");
        AutomationProperties.SetAutomationId(_command, "AgentCommand");
        AutomationProperties.SetAutomationId(_model, "AgentModel");
        AutomationProperties.SetAutomationId(_result, "AgentResult");
        var body = Ui.Column(10,
            Ui.Text("Add an agent", "h1"),
            Ui.Wrap("Your agent answers a site's questions and may search and read the web for it, one question at a time. A site gets it only when you tick it for that site, and every request passes the Agent guard first. " + AgentFlavors.Name(AgentFlavors.Claude) + ", or a launcher built on it, works so far.", "muted"),
            Ui.Text("Name", "label"), _name,
            Ui.Text("Program", "label"), _command,
            Ui.Text("Model (optional)", "label"), _model,
            _result);
        body.Margin = new Thickness(30, 26, 30, 18);
        var buttons = Ui.Row(8,
            Ui.Button("Add the agent", "allow", "AgentAdd", Add, "small"),
            Ui.Button("Cancel", "deny", "AgentCancel", Close, "small"));
        buttons.Margin = new Thickness(30, 0, 30, 24);
        Content = Ui.Column(0, WindowLayout.Body(this, body, 92, 300), buttons);
    }

    private void Add()
    {
        var name = _name.Text?.Trim() ?? "";
        var command = _command.Text?.Trim() ?? "";
        // A blank or whitespace-only model becomes null, which leaves the choice to the agent and
        // skips the model-name check below.
        var model = string.IsNullOrWhiteSpace(_model.Text) ? null : _model.Text.Trim();
        // The duplicate check compares this id, not the typed name, so two different names that
        // give the same id count as the same agent.
        var id = AgentPrograms.IdOf(name);
        // The checks run in order and only the first problem is reported: an empty name is shown
        // even when the program is also missing. Only the text before the first space is resolved,
        // so "prog --flag" looks up "prog" while the whole command is saved. IsPlain runs before
        // that split, so quotes, pipes and redirections are refused first.
        string? problem =
            name.Length == 0 ? "Give the agent a name." :
            !AgentPrograms.IsPlain(command) ? "Type the program as a command, without quotes, pipes or redirections." :
            AgentPrograms.Resolve(command.Split(' ', 2)[0]) is null ? "No program " + command.Split(' ', 2)[0] + " was found on this computer." :
            model is not null && !AgentPrograms.IsModelName(model) ? "That is not a model name the agent knows." :
            _w.Store.Read(s => s.Sources.Any(x => x.Id == id)) ? "You already have an agent of that name." : null;
        // On a problem nothing is stored and the window stays open for a correction.
        if (problem is not null) { _result.Text = problem; return; }

        // The skill is always text.generate and the flavor always AgentFlavors.Claude, whatever
        // program was typed.
        _w.Store.Update(s => s.Sources.Add(new SourceSetting
        {
            Id = id, Kind = "agent", Label = name, Skills = ["text.generate"],
            AgentCommand = command, AgentFlavor = AgentFlavors.Claude, AgentModel = model,
        }));
        _w.Activity.Add(new ActivityEntry
        {
            At = DateTimeOffset.UtcNow, Origin = "wallet", Kind = "change", Outcome = "changed",
            Actor = "you in the window", Change = "Added the agent " + name,
        });
        // The settings open on the agents page before this window closes.
        _w.Ui.OpenSettings("myagents");
        Close();
    }
}
