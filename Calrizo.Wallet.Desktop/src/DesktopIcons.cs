using System.IO;
using Avalonia.Platform;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The pictures the wallet shows for itself, by height, read either from
/// the bundled assets or from an <c>icons/</c> folder on disk.
/// </summary>
internal static class DesktopIcons
{
    /// <summary>
    /// The icons bundled with this build, by height. Empty where the
    /// bundle holds none.
    /// </summary>
    public static IReadOnlyList<(int Size, byte[] Png)> Read()
    {
        var own = new List<(int, byte[])>();
        // Every bundled asset is listed; anything not named icon-{height}.png is skipped by Size.
        foreach (var asset in AssetLoader.GetAssets(
            new Uri("avares://Calrizo.Wallet/Assets/"), null))
        {
            int? size = Size(Path.GetFileName(asset.AbsolutePath));
            if (size is null) continue;
            // The whole image is copied out so the asset stream can be disposed before the next
            // one.
            using var stream = AssetLoader.Open(asset);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            own.Add((size.Value, memory.ToArray()));
        }
        return own;
    }

    /// <summary>
    /// Brought off disk instead, or an empty list both when there is no
    /// <c>icons/</c> folder and when that folder holds nothing the
    /// wallet recognizes.
    /// </summary>
    public static IReadOnlyList<(int Size, byte[] Png)> ReadFromFiles(string appDir)
    {
        var own = new List<(int, byte[])>();
        string folder = Path.Combine(appDir, "icons");
        if (!Directory.Exists(folder)) return own;
        // The glob also lets through names like "icon-big.png", so Size still decides.
        foreach (string path in Directory.EnumerateFiles(folder, "icon-*.png"))
        {
            int? size = Size(Path.GetFileName(path));
            if (size is { } height) own.Add((height, File.ReadAllBytes(path)));
        }
        return own;
    }

    /// <summary>
    /// The height out of a file the wallet named by its own scheme,
    /// <c>icon-{height}.png</c>, and nothing else.
    /// </summary>
    private static int? Size(string name)
    {
        // Ordinal, so "Icon-48.PNG" is not taken. The prefix ends in '-' and the suffix starts
        // with '.', so they cannot overlap and the slice below is never inverted.
        if (!name.StartsWith("icon-", StringComparison.Ordinal)
            || !name.EndsWith(".png", StringComparison.Ordinal)) return null;
        // "icon-48.png" gives 48; "icon-.png", "icon-0.png" and "icon--5.png" give null.
        return int.TryParse(
            name["icon-".Length..^".png".Length], out int size) && size > 0
            ? size
            : null;
    }
}
