using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calrizo.Wallet.Settings;

/// <summary>
/// The visitor's settings: one JSON file in the wallet's home, always written whole. A change is made on
/// a copy and takes the place of the settings only once the file holds it, so a change that throws
/// changes nothing, and what Read handed out earlier is never changed under its reader.
/// </summary>
public sealed class SettingsStore
{
    public const string FileName = "settings.json";

    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly object _gate = new();
    private readonly string _path;
    private WalletSettings _settings;
    private string _text;

    /// <summary>Raised after each write, outside the lock.</summary>
    public event Action? Changed;

    /// <param name="home">The wallet's home folder (WalletPaths.Home).</param>
    public SettingsStore(string home)
    {
        Directory.CreateDirectory(home);
        _path = Path.Combine(home, FileName);
        _settings = Load(_path);
        _text = JsonSerializer.Serialize(_settings, Json);
    }

    public T Read<T>(Func<WalletSettings, T> read)
    {
        lock (_gate) return read(_settings);
    }

    /// <summary>A copy of the settings, the caller's to keep or change.</summary>
    public WalletSettings Snapshot()
    {
        lock (_gate) return JsonSerializer.Deserialize<WalletSettings>(_text, Json)!;
    }

    public void Update(Action<WalletSettings> change) => Write(s => { change(s); return true; }, false);

    /// <summary>Writes only when the change says it changed something; returns that answer.</summary>
    public bool UpdateIfChanged(Func<WalletSettings, bool> change) => Write(change, false);

    /// <summary>Writes only when the settings read differently after the change; returns whether they did.</summary>
    public bool UpdateIfChanged(Action<WalletSettings> change) => Write(s => { change(s); return true; }, true);

    private bool Write(Func<WalletSettings, bool> change, bool compare)
    {
        lock (_gate)
        {
            var next = JsonSerializer.Deserialize<WalletSettings>(_text, Json)!;
            if (!change(next)) return false;
            var text = JsonSerializer.Serialize(next, Json);
            if (compare && text == _text) return false;
            // The whole file goes to a file beside it, which then takes its place, so a crash
            // leaves either the old settings or the new ones, never half of them.
            var temp = _path + ".tmp";
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                file.Write(System.Text.Encoding.UTF8.GetBytes(text));
                file.Flush(true);
            }
            File.Move(temp, _path, true);
            (_settings, _text) = (next, text);
        }
        Changed?.Invoke();
        return true;
    }

    private static WalletSettings Load(string path)
    {
        if (!File.Exists(path)) return new WalletSettings();
        try
        {
            return JsonSerializer.Deserialize<WalletSettings>(File.ReadAllText(path), Json) ?? new WalletSettings();
        }
        catch (JsonException)
        {
            // A file the wallet cannot read is kept aside, not written over, and the wallet starts
            // from its defaults.
            File.Move(path, path + ".unreadable", true);
            return new WalletSettings();
        }
    }
}
