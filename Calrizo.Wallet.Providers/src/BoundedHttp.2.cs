/*
 * Reads a response body as UTF-8 text under a byte cap. A declared Content-Length over the cap
 * fails before any read, and the streamed bytes are counted chunk by chunk, so a body with no
 * declared length still fails once it passes the cap.
 */
namespace Calrizo.Wallet.Providers;

using System.Net.Http;
using System.Text;

internal static class BoundedHttp
{
    public const int MaxJsonBytes = 4_194_304;

    public static async Task<string> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct, int maxBytes = MaxJsonBytes)
    {
        var length = response.Content.Headers.ContentLength;
        if (length.HasValue && length.Value > maxBytes) throw TooLarge(maxBytes);
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output = new MemoryStream(Math.Min(maxBytes, 64 * 1024));
        var buffer = new byte[16 * 1024];
        var total = 0;
        while (true)
        {
            var count = await input.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (count == 0) break;
            // Compares against the room left instead of adding first, so total never passes the
            // cap; with 4,194,000 bytes read and 16,384 arriving, only 304 remain and the read
            // fails.
            if (count > maxBytes - total) throw TooLarge(maxBytes);
            output.Write(buffer, 0, count);
            total += count;
        }
        return Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
    }

    private static HttpRequestException TooLarge(int maxBytes)
        => new($"response body is larger than {maxBytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} bytes");
}
