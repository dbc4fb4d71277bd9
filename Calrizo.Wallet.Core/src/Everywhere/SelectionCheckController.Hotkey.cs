using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Everywhere;

public sealed partial class SelectionCheckController
{
    /// <summary>
    /// The check's key: takes the window in front, reads what is selected there and shows the
    /// actions. A press while a screen is up starts over with the selection of now.
    /// </summary>
    private async Task HotkeyPressedAsync()
    {
        var s = _settings();
        if (!s.CheckOn) return;
        CloseNow();

        // Taken before the read, so Replace later goes back to the program the text came from.
        _target = _windows.Capture();
        string? text;
        try
        {
            text = await _reader.ReadAsync(_target, CancellationToken.None).ConfigureAwait(false);
        }
        catch (SelectionException e)
        {
            Message(e.Message);
            return;
        }

        if (text is null)
        {
            Message("Nothing is selected. Select some text, then press the keys again.");
            return;
        }

        // A snapshot, so an action edited in the settings while the screen is up changes nothing here.
        _actions = s.Actions
            .Where(a => !string.IsNullOrWhiteSpace(a.Name) && !string.IsNullOrWhiteSpace(a.Prompt))
            .Select(a => new CheckAction { Name = a.Name.Trim(), Prompt = a.Prompt })
            .ToList();
        if (_actions.Count == 0)
        {
            Message("The check has no actions. Add one on the Everywhere page of the wallet's settings.");
            return;
        }

        _selection = text;
        _phase = CheckPhase.None;
        Show(null);
    }
}
