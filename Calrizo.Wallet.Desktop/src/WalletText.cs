using Avalonia.Controls;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The wallet's own text block (Ui.Text, Ui.Wrap, Ui.Runs). It is styled as a TextBlock, so every
/// class style written for TextBlock applies to it too.
/// </summary>
internal sealed class WalletText : TextBlock
{
    protected override Type StyleKeyOverride => typeof(TextBlock);
}
