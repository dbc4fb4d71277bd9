using System.Buffers.Binary;

namespace Calrizo.Wallet.Protocol;

/// <summary>
/// The frames of the native-messaging channel and the wallet's pipes: a 4-byte little-endian
/// length, then that many bytes of UTF-8 JSON.
/// </summary>
public static class Framing
{
    /// <summary>The cap when the caller names none.</summary>
    public const int DefaultMaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The next frame's bytes, or null when the stream ends cleanly before a frame starts. A frame
    /// longer than <paramref name="maxBytes"/> throws InvalidDataException without being read; a
    /// stream that ends inside a frame throws EndOfStreamException.
    /// </summary>
    public static async Task<byte[]?> ReadAsync(Stream stream, int maxBytes = DefaultMaxBytes, CancellationToken ct = default)
    {
        var header = new byte[4];
        var got = 0;
        while (got < header.Length)
        {
            var read = await stream.ReadAsync(header.AsMemory(got), ct).ConfigureAwait(false);
            if (read == 0)
            {
                if (got == 0) return null;
                throw new EndOfStreamException("the stream ended inside a frame's length");
            }
            got += read;
        }
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length > (uint)maxBytes)
            throw new InvalidDataException($"a frame of {length} bytes is over the limit of {maxBytes}");
        var frame = new byte[length];
        await stream.ReadExactlyAsync(frame, ct).ConfigureAwait(false);
        return frame;
    }

    /// <summary>Writes one frame and flushes it, so the reader gets it at once.</summary>
    public static async Task WriteAsync(Stream stream, byte[] frame, CancellationToken ct = default)
    {
        // Length and body go in one write, so a frame never reaches the other side half-sent.
        var buffer = new byte[4 + frame.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)frame.Length);
        frame.CopyTo(buffer, 4);
        await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
