using System.Buffers.Binary;

namespace Calrizo.Wallet.Audio;

/// <summary>A recorded clip as the speech sources take it: mono samples from -1 to 1 at 16 kHz.</summary>
public sealed record WavClip(float[] Samples)
{
    /// <summary>How long the clip lasts at 16,000 samples a second.</summary>
    public double Seconds => Samples.Length / (double)Wav.SampleRate;
}

/// <summary>WAV files as speech services read them: mono, 16-bit PCM.</summary>
public static class Wav
{
    /// <summary>The rate every clip in the wallet is recorded at.</summary>
    public const int SampleRate = 16000;

    /// <summary>
    /// A complete WAV file (44-byte header, then the samples) for mono samples at the given rate.
    /// Samples outside -1..1 are clipped rather than wrapped.
    /// </summary>
    public static byte[] Encode(float[] samples, int sampleRate)
    {
        var dataBytes = samples.Length * 2;
        var wav = new byte[44 + dataBytes];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + dataBytes);
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);             // size of the format chunk
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);              // PCM
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);              // one channel
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], sampleRate * 2); // bytes a second
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);              // bytes a frame
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);             // bits a sample
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], dataBytes);
        for (var i = 0; i < samples.Length; i++)
        {
            // NaN counts as silence.
            var sample = float.IsNaN(samples[i]) ? 0f : Math.Clamp(samples[i], -1f, 1f);
            BinaryPrimitives.WriteInt16LittleEndian(span[(44 + i * 2)..], (short)Math.Round(sample * short.MaxValue));
        }
        return wav;
    }
}
