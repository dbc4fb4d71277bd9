using System.Text.Json;

namespace Calrizo.Wallet.Direct;

/// <summary>
/// A site the wallet reconnects to on its own: where its end listens, the key its end gave the wallet
/// at the first connection, and the manifest of the link the visitor allowed.
/// </summary>
public sealed record Pairing(string Origin, int Port, string Key, string Manifest, DateTimeOffset PairedAt);

/// <summary>The paired sites, one JSON file in the wallet's home that only its user can read.</summary>
public sealed class Pairings
{
    public const string FileName = "pairings.json";

    private readonly object _gate = new();
    private readonly string _path;
    private Dictionary<string, Pairing> _all;

    public Pairings(string home)
    {
        Directory.CreateDirectory(home);
        _path = Path.Combine(home, FileName);
        try { _all = JsonSerializer.Deserialize<List<Pairing>>(File.ReadAllText(_path))!.ToDictionary(p => p.Origin, StringComparer.Ordinal); }
        // No file yet, or one that does not read: no site is paired.
        catch (Exception error) when (error is IOException or JsonException or ArgumentNullException or UnauthorizedAccessException)
        { _all = new(StringComparer.Ordinal); }
    }

    public Pairing? Get(string origin)
    {
        lock (_gate) return _all.GetValueOrDefault(origin);
    }

    public IReadOnlyList<Pairing> All()
    {
        lock (_gate) return _all.Values.ToList();
    }

    public void Set(Pairing pairing) => Write(all => all[pairing.Origin] = pairing);

    public void Remove(string origin) => Write(all => all.Remove(origin));

    private void Write(Action<Dictionary<string, Pairing>> change)
    {
        lock (_gate)
        {
            change(_all);
            // Written beside the file, then moved over it, so a crash leaves the old pairings or the new.
            var temp = _path + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var file = new FileStream(temp, options))
                JsonSerializer.Serialize(file, _all.Values.ToList());
            File.Move(temp, _path, true);
        }
    }
}
