// Stands in for the microphone (Windows' audio capture at 16 kHz mono): it plays a WAV file's
// samples, as if the file were spoken into it while it records. The file is 16-bit PCM at 16 kHz;
// more than one channel is mixed down. Fail raises the failure a pulled-out microphone would.
using System.Buffers.Binary;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Everywhere;

namespace Calrizo.Stubs.Everywhere;

public sealed class WavMicrophone(string path) : IMicrophone
{
    private int? _maxSeconds;

    public event Action<string>? Failed;

    public bool Recording => _maxSeconds is not null;

    public int Cancelled { get; private set; }

    public void Start(int maxSeconds)
    {
        if (!File.Exists(path)) throw new MicrophoneException("No microphone is connected.");
        _maxSeconds = maxSeconds;
    }

    public float[] Stop()
    {
        if (_maxSeconds is not { } max) throw new MicrophoneException("The microphone was not recording.");
        _maxSeconds = null;
        var samples = Read(File.ReadAllBytes(path));
        return samples.Length > max * Wav.SampleRate ? samples[..(max * Wav.SampleRate)] : samples;
    }

    public void Cancel()
    {
        _maxSeconds = null;
        Cancelled++;
    }

    public void Fail(string message) => Failed?.Invoke(message);

    private static float[] Read(byte[] wav)
    {
        int channels = 1, bits = 16, at = 12;
        while (at + 8 <= wav.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(at + 4));
            var body = wav.AsSpan(at + 8, Math.Min(size, wav.Length - at - 8));
            if (id == "fmt ")
            {
                channels = BinaryPrimitives.ReadInt16LittleEndian(body[2..]);
                var rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadInt16LittleEndian(body[14..]);
                if (rate != Wav.SampleRate || bits != 16) throw new MicrophoneException("The stand-in plays 16-bit WAV files at 16 kHz only.");
            }
            else if (id == "data")
            {
                var samples = new float[body.Length / 2 / channels];
                for (var i = 0; i < samples.Length; i++)
                {
                    float sum = 0;
                    for (var c = 0; c < channels; c++) sum += BinaryPrimitives.ReadInt16LittleEndian(body[((i * channels + c) * 2)..]) / (float)short.MaxValue;
                    samples[i] = sum / channels;
                }
                return samples;
            }
            // Chunks are padded to an even length.
            at += 8 + size + (size & 1);
        }
        throw new MicrophoneException("The WAV file has no samples.");
    }
}
