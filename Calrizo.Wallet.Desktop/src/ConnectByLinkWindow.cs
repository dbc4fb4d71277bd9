using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Connects a site open on another device, or in a browser without the wallet's extension: the
/// visitor pastes the link the site gave, and the link handler (DirectConnections) takes it from
/// there; a link it refuses stays in the box with the reason under it.
/// </summary>
internal sealed class ConnectByLinkWindow : Window
{
    private readonly WalletServices _w;
    private readonly TextBox _link = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, Watermark = "talnebex://…" };
    private readonly TextBlock _why = Ui.Wrap("", "muted", "small");

    public ConnectByLinkWindow(WalletServices services)
    {
        _w = services;
        Title = "Connect a site by link";
        Width = 520; MinWidth = 460; Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Icon = Ui.AppIcon;
        WindowLayout.Prepare(this, 230);
        _link.Classes.Add("mono");
        AutomationProperties.SetAutomationId(_link, "ConnectLinkText");
        AutomationProperties.SetAutomationId(_why, "ConnectLinkWhy");
        var body = Ui.Column(10,
            Ui.Text("Connect a site by link", "h1"),
            Ui.Wrap("A site open on your phone, or on a computer with no wallet, gives you a link. Paste it here.", "muted"),
            _link, _why);
        body.Margin = new Thickness(30, 26, 30, 18);
        var buttons = Ui.Row(8,
            Ui.Button("Connect", "allow", "ConnectLinkGo", Connect, "small"),
            Ui.Button("Cancel", "deny", "ConnectLinkCancel", Close, "small"));
        buttons.Margin = new Thickness(30, 0, 30, 24);
        Content = Ui.Column(0, WindowLayout.Body(this, body, 92, 230), buttons);
        Opened += (_, _) => _link.Focus();
    }

    private void Connect()
    {
        // The link handler cleans and checks the link, and says why it refused one.
        if (_w.Direct.Open(_link.Text, userActivation: true, handed: true, out var why) is null) { _why.Text = why; return; }
        Close();
    }
}
