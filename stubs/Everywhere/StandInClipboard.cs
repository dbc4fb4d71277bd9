// Stands in for the Windows clipboard (OpenClipboard, GetClipboardSequenceNumber and the formats):
// held in memory, with a sequence number that goes up with every change, as Windows' does.
using System.Text;
using Calrizo.Wallet.Everywhere;

namespace Calrizo.Stubs.Everywhere;

public sealed class StandInClipboard : IClipboard
{
    /// <summary>CF_UNICODETEXT: UTF-16 text ending in a zero character.</summary>
    public const uint UnicodeText = 13;

    private readonly object _gate = new();
    private List<ClipboardItem> _items = [];
    private long _sequence = 1;

    public long SequenceNumber { get { lock (_gate) return _sequence; } }

    public ClipboardSnapshot Save()
    {
        lock (_gate) return new ClipboardSnapshot(_items.ToList());
    }

    public void Restore(ClipboardSnapshot snapshot) => Put(snapshot.Items);

    public string GetText()
    {
        lock (_gate)
        {
            var item = _items.FirstOrDefault(i => i.Format == UnicodeText)
                ?? throw new ClipboardException("The clipboard holds no text.");
            return Encoding.Unicode.GetString(item.Data).TrimEnd('\0');
        }
    }

    /// <summary>With restore or without, the text is there until the next change.</summary>
    public void SetText(string text, bool restore) => Put([new ClipboardItem(UnicodeText, Encoding.Unicode.GetBytes(text + "\0"))]);

    /// <summary>A picture or files: a copy with no text.</summary>
    public void SetOther(uint format, byte[] data) => Put([new ClipboardItem(format, data)]);

    private void Put(IReadOnlyList<ClipboardItem> items)
    {
        lock (_gate)
        {
            _items = items.ToList();
            _sequence++;
        }
    }
}
