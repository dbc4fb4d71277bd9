namespace Calrizo.Wallet.Sources;

/// <summary>The picture formats the wallet passes on, and the shapes a picture may be asked in.</summary>
public static class Pictures
{
    /// <summary>The aspect ratios a site may ask for.</summary>
    public static readonly IReadOnlySet<string> Aspects = new HashSet<string>(StringComparer.Ordinal)
    {
        "1:1", "2:3", "3:2", "3:4", "4:3", "4:5", "5:4", "9:16", "16:9", "21:9",
    };

    /// <summary>The type of a PNG, JPEG, WebP or GIF by its first bytes; null for anything else.</summary>
    public static string? Detect(ReadOnlySpan<byte> data)
    {
        if (data.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return "image/png";
        if (data.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return "image/jpeg";
        if (data.StartsWith("GIF87a"u8) || data.StartsWith("GIF89a"u8)) return "image/gif";
        if (data.Length >= 12 && data.StartsWith("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8)) return "image/webp";
        return null;
    }

    /// <summary>The bytes of a base64 <c>data:</c> URL; null when it is not one or does not decode.</summary>
    public static byte[]? FromDataUrl(string? url)
    {
        const string marker = ";base64,";
        if (url is null || !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return null;
        var at = url.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        try
        {
            return Convert.FromBase64String(url[(at + marker.Length)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
