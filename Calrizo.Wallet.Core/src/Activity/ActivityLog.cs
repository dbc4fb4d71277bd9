using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calrizo.Wallet.Activity;

/// <summary>
/// One line of Activity: a request, a call, a change or a link. Never the audio or the text.
/// Kind is "request", "call", "change", "agent", "release" or "link"; Outcome what came of it.
/// </summary>
public sealed class ActivityEntry
{
    public DateTimeOffset At { get; set; }
    public string Origin { get; set; } = "";
    public string Kind { get; set; } = "";

    /// <summary>"link" when the request came by a payment link; null otherwise.</summary>
    public string? Via { get; set; }
    public string? Skill { get; set; }
    public double? ClipSeconds { get; set; }
    public string? Language { get; set; }
    public string Outcome { get; set; } = "";

    /// <summary>The source that answered, and the sources tried before it ("A → B").</summary>
    public string? Source { get; set; }
    public string? Fallback { get; set; }

    /// <summary>Who made a change: "you in the window" or an agent.</summary>
    public string? Actor { get; set; }
    public int? Milliseconds { get; set; }
    public string? Note { get; set; }
    public string? Change { get; set; }

    /// <summary>What the call cost, as money (Money.ToSpec), counting every source tried.</summary>
    public string? Cost { get; set; }

    [JsonIgnore]
    public decimal CostValue => Money.Parse(Cost, 0m);

    /// <summary>A provider was called, so the call counts against the calls of the day.</summary>
    public bool ProviderCalled { get; set; }
}

/// <summary>
/// The activity log: every entry, oldest first, in a JSON-lines file in the wallet's home, appended one
/// line at a time. A line that cannot be read (a crash in the middle of a write) is passed over.
/// </summary>
public sealed class ActivityLog
{
    public const string FileName = "activity.jsonl";

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private readonly object _gate = new();
    private readonly string _path;
    private readonly List<ActivityEntry> _entries = [];

    /// <summary>Raised after an entry is written, outside the lock.</summary>
    public event Action<ActivityEntry>? Added;

    /// <param name="home">The wallet's home folder (WalletPaths.Home).</param>
    public ActivityLog(string home)
    {
        Directory.CreateDirectory(home);
        _path = Path.Combine(home, FileName);
        if (!File.Exists(_path)) return;
        foreach (var line in File.ReadLines(_path))
        {
            try
            {
                if (line.Length > 0 && JsonSerializer.Deserialize<ActivityEntry>(line, Json) is { } entry) _entries.Add(entry);
            }
            catch (JsonException)
            {
            }
        }
    }

    /// <summary>Writes the entry, stamped with the time now when it has none.</summary>
    public void Add(ActivityEntry entry)
    {
        if (entry.At == default) entry.At = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            File.AppendAllText(_path, JsonSerializer.Serialize(entry, Json) + "\n");
            _entries.Add(entry);
        }
        Added?.Invoke(entry);
    }

    /// <summary>The newest entries, at most <paramref name="count"/>, newest first.</summary>
    public IReadOnlyList<ActivityEntry> Recent(int count)
    {
        lock (_gate) return _entries.AsEnumerable().Reverse().Take(count).ToList();
    }

    /// <summary>
    /// The money spent and the calls made on the day of <paramref name="now"/> (in its offset), by one
    /// site or, without an origin, by the whole wallet. A call counts when a provider was called or it
    /// answered; its cost counts whatever came of it, since a source that failed may still have charged.
    /// </summary>
    public (decimal Money, int Calls) Today(DateTimeOffset now, string? origin = null)
    {
        lock (_gate)
        {
            var day = _entries.Where(e => e.Kind == "call" && (origin == null || e.Origin == origin)
                && e.At.ToOffset(now.Offset).Date == now.Date).ToList();
            return (day.Sum(e => e.CostValue), day.Count(e => e.ProviderCalled || e.Outcome == "ok"));
        }
    }
}
