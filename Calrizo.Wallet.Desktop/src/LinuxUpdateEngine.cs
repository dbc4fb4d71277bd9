using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The Linux updater: a plain download from the update feed, checked
/// against the SHA-256 the feed gives, unpacked next to the installation,
/// and switched to by <see cref="LinuxInstall.PointCurrent"/> before the
/// wallet restarts.
///
/// Nothing here writes into the folder the wallet was started from: a
/// wallet started from a folder of the user's choosing does not thereby
/// own the installation next to it. The download sits under
/// "downloads/" in the installation.
/// </summary>
internal sealed class LinuxUpdateEngine : IUpdateEngine
{
    /// <summary>
    /// The feed. <see cref="FeedVariable"/> overrides it, and only where
    /// <see cref="WalletPaths.IsCustomHome"/> shows a test.
    /// </summary>
    public const string FeedUrl = "https://updates.example/downloads/linux";

    public const string FeedVariable = "CALRIZO_UPDATE_FEED";

    private readonly LinuxUpdateOptions _options;
    /// <summary>
    /// Set only by a CheckAsync that found a newer version; DownloadAsync and ApplyAndRestart
    /// refuse to run without it.
    /// </summary>
    private Release? _found;

    public LinuxUpdateEngine() : this(LinuxUpdateOptions.ForThisUser()) { }

    /// <summary>For the tests, which build the wallet's world by hand.</summary>
    internal LinuxUpdateEngine(LinuxUpdateOptions options) => _options = options;

    /// <summary>
    /// Whether the running folder is a real install. Not an
    /// implementation detail — it is what the view asks before it offers
    /// "Restart to install": a wallet started from a bare extracted Linux
    /// bundle has nowhere to switch to.
    /// </summary>
    public bool CanUpdateItself =>
        LinuxInstall.IsInstalled(_options.RunningFolder, _options.DataRoot);

    public async Task<string?> CheckAsync(CancellationToken ct)
    {
        Release offered = await FetchAsync(ct).ConfigureAwait(false);
        // Cleared only after the feed was read: a failed fetch leaves an earlier find in place,
        // while an equal or older offer drops it.
        _found = null;

        if (!SemanticVersion.TryParse(_options.RunningVersion, out var own))
            throw new InvalidDataException(
                "The wallet's own version is not one the updater understands: "
                + _options.RunningVersion);
        if (!SemanticVersion.TryParse(offered.Version, out var newer))
            throw new InvalidDataException(
                "The update feed names a version the updater does not understand: "
                + offered.Version);
        // An equal version is not an update.
        if (newer.CompareTo(own) <= 0) return null;

        _found = offered;
        return offered.Version;
    }

    /// <summary>
    /// Reports 0..100 while downloading, and 100 once more when the
    /// package matched its size and SHA-256 from the feed and was unpacked.
    /// </summary>
    public async Task DownloadAsync(Action<int> progress, CancellationToken ct)
    {
        Release release = _found
            ?? throw new InvalidOperationException("Check for updates first.");

        string entryDir = Path.Combine(_options.InstallRoot, "downloads");
        Directory.CreateDirectory(entryDir);
        // FileMode.Create below truncates a ".part" left by an earlier attempt.
        string part = Path.Combine(entryDir, release.File + ".part");

        // The file rides next to latest.json. The SHA-256 from the feed
        // is what protects this download, not the name.
        string url = _options.FeedBase + "/" + release.File;
        using var response = await _options.Http
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                "The update package could not be downloaded ("
                + (int)response.StatusCode + ").",
                null, response.StatusCode);

        // Content-Length only feeds the progress; the completeness check below always uses the
        // feed's size.
        long total = response.Content.Headers.ContentLength is > 0 and var length
            ? length
            : release.Size;

        await using (var source = await response.Content.ReadAsStreamAsync(ct)
            .ConfigureAwait(false))
        await using (var target = new FileStream(
            part, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 81920, useAsync: true))
        {
            byte[] buffer = new byte[81920];
            long done = 0;
            int last = -1;
            for (int read; (read = await source.ReadAsync(buffer, ct)
                .ConfigureAwait(false)) > 0;)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct)
                    .ConfigureAwait(false);
                done += read;
                // 40,000 of 80,000 bytes gives 50. Math.Min caps at 100 when more arrives than
                // announced, and Math.Max keeps a zero total from dividing.
                int percent = (int)Math.Min(100, done * 100 / Math.Max(1, total));
                // Reports only on change, so at most 101 calls for the loop.
                if (percent != last)
                {
                    last = percent;
                    progress(percent);
                }
            }
        }

        // Measured after both streams are disposed, so every written byte is on disk.
        long written = new FileInfo(part).Length;
        if (written != release.Size)
            throw new InvalidDataException(
                $"The downloaded package is not complete "
                + $"({written} bytes instead of {release.Size}).");

        await using (var file = File.OpenRead(part))
        {
            byte[] hash = await SHA256.HashDataAsync(file, ct).ConfigureAwait(false);
            string actual = Convert.ToHexString(hash).ToLowerInvariant();
            // The feed value was lowercased already; the case-blind comparison makes that not
            // matter.
            if (!string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The downloaded package is damaged: its SHA-256 does not match "
                    + "the one in the update feed.");
        }

        // Unpacked under "{version}.tmp"; it takes the version's real name only in
        // ApplyAndRestart, so a half-unpacked package never stands under that name.
        string into = Path.Combine(
            _options.VersionsRoot, release.Version + ".tmp");
        Directory.CreateDirectory(_options.VersionsRoot);
        LinuxUpdatePackage.Extract(part, into);
        LinuxUpdatePackage.CheckPrograms(into);

        // The second 100 signals that unpacking is done, not just the download.
        progress(100);
    }

    public void ApplyAndRestart()
    {
        Release release = _found
            ?? throw new InvalidOperationException("Check for updates first.");

        string required = Path.Combine(_options.VersionsRoot, release.Version);
        string pending = required + ".tmp";
        if (!Directory.Exists(pending))
            throw new InvalidOperationException("Download the update first.");
        // Directory.Move would not overwrite an existing folder either; this gives a clearer
        // message.
        if (Directory.Exists(required))
            throw new InvalidOperationException(
                "Version " + release.Version + " is already installed.");

        // Renamed before PointCurrent so "current" never points at a ".tmp" folder; the restart
        // comes last.
        Directory.Move(pending, required);
        LinuxInstall.PointCurrent(_options.DataRoot, required);

        _options.StartRestarted(_options.InstallRoot, _options.ProcessId);
    }

    /// <summary>
    /// latest.json on the feed: the version, the package's file name, its
    /// SHA-256 and its size.
    ///
    /// The file name is taken as the feed gives it, but only where it is
    /// this updater's kind of name: a URL and a path are joined from it,
    /// and a feed file is not allowed to point them anywhere else.
    /// </summary>
    private async Task<Release> FetchAsync(CancellationToken ct)
    {
        using var response = await _options.Http
            .GetAsync(_options.FeedBase + "/latest.json",
                HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(ct)
            .ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct)
            .ConfigureAwait(false);

        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The update feed is not an object.");

        // Only JSON strings count, trimmed; a version given as a number reads as missing.
        static string? Text(JsonElement e, string name) =>
            e.TryGetProperty(name, out var field)
            && field.ValueKind == JsonValueKind.String
                ? field.GetString()?.Trim()
                : null;
        string? version = Text(root, "version");
        string? file = Text(root, "file");
        string? sha256 = Text(root, "sha256");
        // A number with a fraction or beyond a long gives 0, which the size check refuses.
        long size = root.TryGetProperty("size", out var sizeField)
                    && sizeField.TryGetInt64(out var parsed)
            ? parsed
            : 0;

        if (version is null)
            throw new InvalidDataException("The update feed has no version.");
        // A version not checked here would fail later with a message
        // about something else entirely, so it is checked where it is read.
        if (!SemanticVersion.TryParse(version, out _))
            throw new InvalidDataException(
                "The update feed names a version the updater does not understand: "
                + version);
        if (file is null || !IsPlainFileName(file))
            throw new InvalidDataException(
                "The update feed names a file the updater will not download: "
                + (file ?? "none"));
        // 64 hex digits are the 32 bytes of a SHA-256.
        if (sha256 is null || sha256.Length != 64
            || !sha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("The update feed has no proper SHA-256.");
        if (size <= 0)
            throw new InvalidDataException("The update feed has no proper size.");

        // Lowercased so a feed in capitals compares the same as the computed hash.
        return new Release(version, file, sha256.ToLowerInvariant(), size);
    }

    /// <summary>
    /// A file name, and nothing else: no directory to read from, no
    /// traversal, nothing the URL could be walked out of.
    /// </summary>
    private static bool IsPlainFileName(string name) =>
        name.Length is > 0 and <= 200
        && name != "." && name != ".."
        && name.IndexOfAny(['/', '\\', '\0']) < 0
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    private sealed record Release(string Version, string File, string Sha256, long Size);
}
