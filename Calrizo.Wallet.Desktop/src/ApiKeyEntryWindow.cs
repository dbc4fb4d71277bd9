using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Calrizo.Wallet.Desktop;

/// The wallet's own field for an API key an agent asked for: the key goes from the visitor to the
/// wallet, never through the agent
internal sealed class ApiKeyEntryWindow : Window
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result does not run inside the UI event
    /// that answered.
    /// </summary>
    private readonly TaskCompletionSource<string?> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TextBox _key = new() { PasswordChar = '•', Watermark = "Paste the API key" };
    private bool _closed;

    public ApiKeyEntryWindow(string sourceName, Func<int>? waitingCount = null)
    {
        Title = "Enter an API key";
        Width = 520;
        MinWidth = 470;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        WindowLayout.Prepare(this, 230);
        _key.Classes.Add("mono");
        AutomationProperties.SetAutomationId(_key, "ApiKeyValue");
        var save = Ui.Button("Save the key", "allow", "ApiKeySave", Save, "small");
        var cancel = Ui.Button("Cancel", "deny", "ApiKeyCancel", () => Answer(null), "small");
        // Save stays off until something is typed.
        save.IsEnabled = false;
        _key.TextChanged += (_, _) => save.IsEnabled = !string.IsNullOrWhiteSpace(_key.Text);

        // The count includes this question: 3 shows "2 more waiting.".
        var waiting = waitingCount?.Invoke() is > 1 and var count ? Ui.Wrap(count - 1 + " more waiting.", "muted", "small") : Ui.Text("", "small");
        var content = Ui.Column(13,
            Ui.Text("Enter the API key", "h1"),
            Ui.Wrap("Your agent set up the source " + sourceName + " and needs its API key. Type or paste it here: it is stored encrypted in the wallet, and the agent never sees it.", "muted"),
            _key,
            waiting);
        content.Margin = new(30, 26, 30, 24);
        var buttons = Ui.Row(8, save, cancel);
        buttons.Margin = new(30, 0, 30, 24);

        Content = Ui.Column(0, WindowLayout.Body(this, content, 92, 230), buttons);
        // Escape cancels; Enter saves what is typed.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Answer(null); }
            else if (e.Key == Key.Return) { e.Handled = true; Save(); }
        };
        Opened += (_, _) => { Activate(); _key.Focus(); };
        // Closing the window any other way cancels. TrySetResult lets an earlier answer stand.
        Closed += (_, _) => { _closed = true; _result.TrySetResult(null); };
    }

    /// <summary>The key, trimmed; null when the visitor cancelled.</summary>
    public Task<string?> Result => _result.Task;

    private void Save()
    {
        if (_key.Text?.Trim() is { Length: > 0 } key) Answer(key);
    }

    private void Answer(string? value)
    {
        _result.TrySetResult(value);
        if (!_closed) DesktopUi.PostSafe(Close);
    }
}
