using System.Globalization;
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Guard;

/// <summary>What the guard has spent today, kept per day so the owner's cap is a daily cap.
/// Thread-safe: several checks may run at once. One JSON file, so the count survives a restart and
/// the cap cannot be reset by restarting the wallet.</summary>
public sealed class GuardLedger
{
    private readonly object _gate = new();
    private readonly string? _path;
    /// <summary>
    /// A fresh ledger holds DateOnly's default day, so SpentOn reports zero for any real day until
    /// the first Add.
    /// </summary>
    private DateOnly _day;
    private decimal _spent;

    /// <summary>Loads the ledger from its file; a missing or unreadable file starts at zero.</summary>
    public GuardLedger(string? path)
    {
        _path = path;
        if (path is null || !File.Exists(path))
        {
            return;
        }

        try
        {
            var json = JsonNode.Parse(File.ReadAllText(path));
            // If "day" is missing or not in yyyy-MM-dd form, "spent" is ignored as well and the
            // count starts at zero.
            if (DateOnly.TryParseExact(
                    json?["day"]?.GetValue<string>(),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var day))
            {
                _day = day;
                // A missing "spent" counts as zero.
                _spent = json?["spent"]?.GetValue<decimal>() ?? 0m;
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException or IOException)
        {
            // Corrupt ledger: start counting from zero rather than stop the wallet or the guard
        }
    }

    /// <summary>What has been spent on this day (zero when the count was on another day).</summary>
    public decimal SpentOn(DateOnly day)
    {
        lock (_gate)
        {
            return _day == day ? _spent : 0m;
        }
    }

    /// <summary>Counts a check's cost against the day; a new day starts the count from zero.</summary>
    public void Add(DateOnly day, decimal cost)
    {
        // Zero or negative costs are dropped, so they never lower the count and a free call does
        // not rewrite the file.
        if (cost <= 0m)
        {
            return;
        }

        lock (_gate)
        {
            if (_day != day)
            {
                _day = day;
                _spent = 0m;
            }

            _spent += cost;
            // Saving inside the lock keeps two concurrent Adds from writing the same temporary
            // file at once.
            Save();
        }
    }

    private void Save()
    {
        if (_path is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The new content is written beside the ledger and then moved over it. A crash
            // mid-write leaves the previous file in place, rather than a half-written one that
            // loading would treat as corrupt and reset to zero.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, new JsonObject
            {
                ["day"] = _day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["spent"] = _spent,
            }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (IOException)
        {
            // The ledger is best effort: failing to save must not stop a check
        }
    }
}
