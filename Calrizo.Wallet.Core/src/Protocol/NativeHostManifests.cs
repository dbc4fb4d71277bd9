using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calrizo.Wallet.Protocol;

/// <summary>
/// The native-messaging host manifests: the file that tells a browser the host
/// exists and which extension may talk to it. The logic lives here because the
/// file formats are fiddly, and as checkable by unit tests.
/// </summary>
public static class NativeHostManifests
{
    public const string HostName = "org.talnebex.wallet";
    public const string RootVariable = "CALRIZO_NATIVE_HOST_ROOT";

    /// <summary>
    /// The browsers' folders under macOS's ~/Library/Application Support.
    /// Arc keeps its profiles in a directory of its own.
    /// </summary>
    public static readonly IReadOnlyList<Browser> MacBrowsers =
    [
        new("Google Chrome", "Google/Chrome"),
        new("Google Chrome Beta", "Google/Chrome Beta"),
        new("Google Chrome Canary", "Google/Chrome Canary"),
        new("Chromium", "Chromium"),
        new("Microsoft Edge", "Microsoft Edge"),
        new("Brave", "BraveSoftware/Brave-Browser"),
        new("Vivaldi", "Vivaldi"),
        new("Arc", "Arc/User Data"),
        new("Opera", "com.operasoftware.Opera"),
    ];

    /// <summary>
    /// The browsers' folders under the user's Linux configuration root.
    /// </summary>
    public static readonly IReadOnlyList<Browser> LinuxBrowsers =
    [
        new("Google Chrome", "google-chrome"),
        new("Google Chrome Beta", "google-chrome-beta"),
        new("Google Chrome Unstable", "google-chrome-unstable"),
        new("Chromium", "chromium"),
        new("Microsoft Edge", "microsoft-edge"),
        new("Brave", "BraveSoftware/Brave-Browser"),
        new("Vivaldi", "vivaldi"),
        new("Opera", "opera"),
    ];

    /// <summary>
    /// Confined Linux browsers keep their configuration inside their own
    /// application data folders under the home directory.
    /// </summary>
    public static readonly IReadOnlyList<Browser> LinuxSandboxedBrowsers =
    [
        new("Chromium (snap)", Path.Combine("snap", "chromium", "common", "chromium")),
        new("Google Chrome (Flatpak)", Path.Combine(".var", "app", "com.google.Chrome", "config", "google-chrome")),
    ];

    /// <summary>
    /// A Chrome extension's ID is a pure function of its key, so the manifest
    /// can be written before that extension has ever been loaded.
    /// </summary>
    public static string ExtensionId(string manifestJson)
    {
        using var document = JsonDocument.Parse(manifestJson);
        // A "key" that is present but not a JSON string throws here rather than being treated as
        // missing.
        var key = document.RootElement.TryGetProperty("key", out var k) ? k.GetString() : null;
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidDataException(
                "the extension's manifest has no \"key\": its ID cannot be worked out");
        }

        // The ID is the first 16 bytes of the SHA-256 of the decoded key, each half-byte written
        // as a letter from 'a' to 'p', giving 32 letters; a byte 0x3F, for instance, becomes "dp".
        // A key that is not valid base64 throws FormatException.
        var hash = SHA256.HashData(Convert.FromBase64String(key));
        var id = new StringBuilder(32);
        foreach (var b in hash.AsSpan(0, 16))
        {
            id.Append((char)('a' + (b >> 4)));
            id.Append((char)('a' + (b & 0xF)));
        }
        return id.ToString();
    }

    /// <summary>
    /// The manifest, written indented with a trailing newline, so an unchanged
    /// manifest compares equal to the one already on disk.
    /// </summary>
    public static string ManifestJson(string hostPath, string extensionId)
    {
        using var bytes = new MemoryStream();
        // The writer is disposed before the stream is read, so its buffered output has been
        // flushed into it.
        using (var writer = new Utf8JsonWriter(bytes, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("name", HostName);
            writer.WriteString("description", "CALRIZO agent wallet: lets pages use your own AI within your limits");
            writer.WriteString("path", hostPath);
            writer.WriteString("type", "stdio");
            writer.WriteStartArray("allowed_origins");
            writer.WriteStringValue($"chrome-extension://{extensionId}/");
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // This exact text is what gets compared with the file on disk, so any change to its
        // formatting makes every existing manifest compare unequal once and be rewritten.
        return Encoding.UTF8.GetString(bytes.ToArray()) + "\n";
    }

    /// <summary>
    /// macOS's Application Support folder, or the test's own.
    /// </summary>
    public static string ApplicationSupport() =>
        Environment.GetEnvironmentVariable(RootVariable) is var overridden && !string.IsNullOrWhiteSpace(overridden)
            ? Path.GetFullPath(overridden)
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support");

    /// <summary>
    /// Copies the extension's files into the application support folder. Only
    /// changed files are written, each through a temporary file.
    /// </summary>
    /// <returns>How many files were written.</returns>
    public static int SyncExtension(string from, string applicationSupport)
    {
        var to = Path.Combine(applicationSupport, "CALRIZO", "extension");
        var written = 0;
        foreach (var source in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps the source's folder layout under the target.
            var target = Path.Combine(to, Path.GetRelativePath(from, source));
            var bytes = File.ReadAllBytes(source);
            // Unchanged files are skipped by a full byte comparison, so the returned count covers
            // only new or differing files.
            if (File.Exists(target)
                && File.ReadAllBytes(target).AsSpan().SequenceEqual(bytes))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Writing a side file and moving it over the target means a reader sees the old file
            // or the new one, never a partial one; a leftover .tmp is simply overwritten next
            // time.
            var staged = target + ".tmp";
            File.WriteAllBytes(staged, bytes);
            File.Move(staged, target, overwrite: true);
            written++;
        }
        return written;
    }

    /// <summary>
    /// Writes the manifest into every browser's configuration folder that
    /// exists, and only those.
    /// </summary>
    /// <returns>Each browser and what was done there, for the setup report.</returns>
    public static IReadOnlyList<(string browser, string whatHappened)> Register(
        string hostPath, string extensionManifestJson, string applicationSupport)
    {
        var browsers = MacBrowsers.Select(browser =>
            (browser.Name, Path: Path.Combine(applicationSupport, browser.Folder)));
        return WriteManifests(hostPath, extensionManifestJson, browsers);
    }

    /// <summary>
    /// Writes Linux's per-user native-messaging manifests. Native packages and
    /// Flatpak/Snap browsers read different configuration roots, so the
    /// configuration root and the home directory are given separately.
    /// </summary>
    public static IReadOnlyList<(string browser, string whatHappened)> RegisterLinux(
        string hostPath, string extensionManifestJson, string home, string configRoot)
    {
        var browsers = LinuxBrowsers.Select(browser => (browser.Name, Path.Combine(configRoot, browser.Folder)))
            .Concat(LinuxSandboxedBrowsers.Select(browser => (browser.Name, Path.Combine(home, browser.Folder))));
        return WriteManifests(hostPath, extensionManifestJson, browsers);
    }

    private static IReadOnlyList<(string browser, string whatHappened)> WriteManifests(
        string hostPath, string extensionManifestJson, IEnumerable<(string Name, string Folder)> browsers)
    {
        // The ID is worked out once, before the loop, so a manifest without a key fails before any
        // browser folder is touched.
        var manifest = ManifestJson(hostPath, ExtensionId(extensionManifestJson));
        var report = new List<(string, string)>();
        foreach (var (name, folder) in browsers)
        {
            // A browser that is not installed gets no folder created for it and no entry in the
            // report.
            if (!Directory.Exists(folder)) continue;

            var path = Path.Combine(folder, "NativeMessagingHosts", HostName + ".json");
            // Comparing the text lets repeated runs report "up to date" without rewriting the
            // file.
            if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == manifest)
            {
                report.Add((name, "up to date"));
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var staged = path + ".tmp";
            // No byte-order mark, so the file holds exactly the manifest text.
            File.WriteAllText(staged, manifest, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(staged, path, overwrite: true);
            report.Add((name, "written"));
        }
        return report;
    }

    public sealed record Browser(string Name, string Folder);
}
