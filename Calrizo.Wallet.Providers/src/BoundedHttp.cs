using System.Globalization;
using System.Text;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// Reads a response body with a size cap: a reply can be larger than the answer, and the limit applies before the whole body is in memory.
/// </summary>
internal static class BoundedHttp
{
    /// <summary>A chat or image reply with an image in it.</summary>
    public const int MaxJsonBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Reads the body as UTF-8 text, stopping as soon as it grows past the cap.
    /// </summary>
    public static async Task<string> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct, int maxBytes = MaxJsonBytes)
    {
        // A declared length over the cap fails before anything is read. The header can be absent
        // or wrong, so the loop counts as well.
        if (response.Content.Headers.ContentLength is { } length && length > maxBytes)
        {
            throw TooLarge(maxBytes);
        }

        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Starts at 64 KiB at most, so a small cap never allocates more than it allows.
        using var output = new MemoryStream(Math.Min(maxBytes, 64 * 1024));
        var buffer = new byte[16 * 1024];
        var total = 0;
        while (true)
        {
            // The check below compares read with the room left, which cannot overflow the way
            // total + read could.
            var read = await input.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0)
            {
                // GetBuffer avoids a copy. The length never exceeds maxBytes, so the checked cast
                // cannot fail.
                return Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
            }

            // Counting against the cap, not against the length the header claimed.
            if (read > maxBytes - total)
            {
                throw TooLarge(maxBytes);
            }

            output.Write(buffer, 0, read);
            total += read;
        }
    }

    private static HttpRequestException TooLarge(int maxBytes)
        => new($"response body is larger than {maxBytes.ToString("N0", CultureInfo.InvariantCulture)} bytes");
}
