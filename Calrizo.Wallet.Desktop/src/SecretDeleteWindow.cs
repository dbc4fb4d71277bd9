/*
 * Shows a modal-style question asking whether to delete a saved key and exposes the answer as a
 * task. The buttons and Escape call Answer. Closing the window by any other means completes the
 * task with false. Only the first outcome counts, because the task is completed with TrySetResult.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Calrizo.Wallet.Desktop;

/// The wallet's own question: delete this key?
internal sealed class SecretDeleteWindow : Window
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result does not run inline inside the
    /// button or key handler that answers.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set when the window closes, so Answer does not post a second Close.
    /// </summary>
    private bool _closed;

    public SecretDeleteWindow(string sourceName, Func<int>? waitingCount = null)
    {
        Title = "Delete saved key?";
        Width = 520;
        MinWidth = 470;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        WindowLayout.Prepare(this, 230);
        var delete = Ui.Button("Delete", "allow", "SecretDeleteConfirm", () => Answer(true), "small");
        var keep = Ui.Button("Keep", "deny", "SecretDeleteKeep", () => Answer(false), "small");

        // The line shows how many other questions are queued besides this one. For example, a
        // count of 3 shows "2 more waiting." A count of 1 or less, or no callback, gives an empty
        // line.
        var waiting = waitingCount?.Invoke() is > 1 and var count ? Ui.Wrap(count - 1 + " more waiting.", "muted", "small") : Ui.Text("", "small");
        var content = Ui.Column(13,
            Ui.Text("Delete the saved key?", "h1"),
            Ui.Wrap("The agent wants to delete the source " + sourceName + " and its saved key.", "muted"),
            Ui.Wrap("Keep leaves the key in the wallet so you can use it again later.", "muted", "small"),
            waiting);
        content.Margin = new(30, 26, 30, 24);
        var buttons = Ui.Row(8, delete, keep);
        buttons.Margin = new(30, 0, 30, 24);

        Content = Ui.Column(0, WindowLayout.Body(this, content, 92, 230), buttons);
        // Escape picks the safer answer; Enter and Space are swallowed
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Answer(false); }
            else if (e.Key is Key.Return or Key.Space) e.Handled = true;
        };
        Opened += (_, _) => { Activate(); Focus(); };
        // Closing without an answer resolves to false, the same as Keep; after an answer this
        // TrySetResult does nothing.
        Closed += (_, _) => { _closed = true; _result.TrySetResult(false); };
    }

    public Task<bool> Result => _result.Task;

    private void Answer(bool value)
    {
        // The result is set before the close is posted, so the Closed handler's false cannot win
        // over the chosen answer.
        _result.TrySetResult(value);
        if (!_closed) DesktopUi.PostSafe(Close);
    }
}
