using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Calrizo.Wallet.Everywhere;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The check's screen: the actions for the selected text, then the model's answer with Copy and
/// Replace. It is shown without taking the focus, so the program the text was selected in stays in
/// front. Its buttons go to the controller, which draws the screen again through Show; closing the
/// window by hand or with Esc ends the check in the controller too.
/// </summary>
internal sealed class CheckPopup : ICheckPopup
{
    CheckWindow? _window;

    /// <summary>
    /// A generation number, as in EverywhereIndicator: every Show and Close raises it, and posted
    /// work acts only if its number is still the latest.
    /// </summary>
    int _generation;

    /// <summary>Set once the controller is made; it takes this popup in its constructor.</summary>
    public SelectionCheckController? Controller { get; set; }

    public void Show(CheckView view)
    {
        var showing = Interlocked.Increment(ref _generation);
        DesktopUi.PostSafe(() =>
        {
            if (showing != Volatile.Read(ref _generation)) return;
            if (_window is not { IsVisible: true })
            {
                var window = new CheckWindow(this);
                // Closed by hand: the controller forgets the check. A close of ours cleared _window first.
                window.Closed += (_, _) =>
                {
                    if (!ReferenceEquals(_window, window)) return;
                    _window = null;
                    _ = Controller?.CloseAsync();
                };
                _window = window;
                window.Draw(view);
                window.Show();
            }
            else
            {
                _window.Draw(view);
            }
        });
    }

    public void Close()
    {
        Interlocked.Increment(ref _generation);
        DesktopUi.PostSafe(() =>
        {
            var window = _window;
            _window = null;
            window?.Close();
        });
    }

    private sealed class CheckWindow : CornerWindow
    {
        private readonly CheckPopup _popup;
        private readonly Border _card;

        public CheckWindow(CheckPopup popup) : base(width: 380)
        {
            _popup = popup;
            _card = new Border
            {
                Padding = new Thickness(14, 12),
                Margin = new Thickness(18),
                Background = Brushes.White,
                Cursor = DragCursor
            };
            Title = "Agent wallet check";
            ShowActivated = false;
            _card.Classes.Add("popup");
            Content = _card;
            AutomationProperties.SetAutomationId(this, "CheckPopup");
            KeyDown += (_, e) => { if (e.Key == Key.Escape) _ = Controller?.CloseAsync(); };
        }

        private SelectionCheckController? Controller => _popup.Controller;

        public void Draw(CheckView view)
        {
            var close = new Button { Content = Ui.Glyph(Ui.Cross, Ui.Brush("Ink2"), 12, 2.4) };
            close.Classes.Add("close");
            AutomationProperties.SetAutomationId(close, "CheckClose");
            AutomationProperties.SetName(close, "Close the check");
            close.Click += (_, _) => _ = Controller?.CloseAsync();

            var title = view.Phase switch
            {
                CheckPhase.None => "Check the selected text",
                CheckPhase.Working => (view.Running ?? "Check") + "…",
                CheckPhase.Answer => view.Running ?? "Answer",
                _ => "Check"
            };
            var body = Ui.Column(10, Ui.Columns("*,Auto", Ui.Text(title, "strong"), close));

            switch (view.Phase)
            {
                case CheckPhase.Working:
                    body.Children.Add(Ui.Wrap("Your model is working on the text. Closing the check stops it.", "muted"));
                    break;
                case CheckPhase.Answer:
                    // A read-only box, so a part of the answer can be selected and copied too.
                    var answer = new TextBox { Text = view.Text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 260 };
                    AutomationProperties.SetAutomationId(answer, "CheckAnswer");
                    body.Children.Add(answer);
                    var buttons = Ui.Row(8, Ui.Button("Copy", "allow", "CheckCopy", () => _ = Controller?.CopyAsync(), "small"));
                    if (view.CanReplace)
                    {
                        buttons.Children.Add(Ui.Button("Replace the selection", "deny", "CheckReplace", () => _ = Controller?.ReplaceAsync(), "small"));
                    }
                    body.Children.Add(buttons);
                    break;
                case CheckPhase.Message:
                    var message = Ui.Wrap(view.Text ?? "", "muted");
                    AutomationProperties.SetAutomationId(message, "CheckMessage");
                    body.Children.Add(message);
                    break;
            }

            // The actions stay under an answer, so another one can be tried on the same text.
            if (view.Phase is CheckPhase.None or CheckPhase.Answer && view.Actions.Count > 0)
            {
                var actions = new WrapPanel();
                for (var i = 0; i < view.Actions.Count; i++)
                {
                    var index = i;
                    var action = Ui.Button(view.Actions[i], view.Phase == CheckPhase.None ? "allow" : "deny", "CheckAction-" + i,
                        () => _ = Controller?.ChooseAsync(index), "small");
                    action.Margin = new Thickness(0, 0, 8, 8);
                    actions.Children.Add(action);
                }
                body.Children.Add(actions);
            }

            if (view.Status is { } status)
            {
                var line = Ui.Text(status, "muted", "small");
                AutomationProperties.SetAutomationId(line, "CheckStatus");
                body.Children.Add(line);
            }

            _card.Child = body;
            // Each moment has its own height, and the window fits it again even after the system
            // resized it (which turns SizeToContent off).
            SizeToContent = SizeToContent.Height;
            AutomationProperties.SetName(this, "Check: " + title);
        }
    }
}
