namespace Calrizo.Wallet.Everywhere;

// One format on the clipboard and its data.
public sealed record ClipboardItem(uint Format, byte[] Data);

// Everything on the clipboard at one moment, so it can be put back. An empty
// clipboard is an empty snapshot.
public sealed record ClipboardSnapshot(System.Collections.Generic.IReadOnlyList<ClipboardItem> Items);

// The clipboard could not be read, or a word could not be placed back in it.
public sealed class ClipboardException : System.Exception
{
    /// <summary>
    /// Only a message is kept, with no inner exception, so the message must carry the detail.
    /// </summary>
    public ClipboardException(string message) : base(message) { }
}
