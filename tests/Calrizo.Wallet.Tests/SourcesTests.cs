/*
 * Checks the rules every model source shares, each against fixed inputs: the WAV bytes built from
 * audio samples, how reasoning tags are removed from streamed and whole replies, how a single
 * choice is read back from a reply, how model names are matched and normalised, how source ids and
 * outside labels are formed, and which picture signatures are recognised. All the tests are
 * independent pure calls, so none depends on shared state or run order.
 */
using System.Buffers.Binary;
using System.Text;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Sources;
using Xunit;

namespace Calrizo.Wallet.Tests;

// The shared rules every model source rests on: the clip sent for speech, what of a reply is the
// answer, model names and source ids.
public class SourcesTests
{
    [Fact]
    public void WavIsSixteenKilohertzMonoPcmWithEverySampleClipped()
    {
        // Three samples at 16 kHz give a 44-byte header plus two bytes per sample. The 0.5 sample
        // becomes 16384, and the -2 sample is clipped to full scale, which comes out as -32767,
        // not -32768.
        var wav = Wav.Encode([0f, 0.5f, -2f], 16000);

        Assert.Equal(44 + 3 * 2, wav.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        // The RIFF size field counts everything after its own eight bytes, so 50 - 8 = 42.
        Assert.Equal(wav.Length - 8, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(4)));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(20)));      // PCM
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22)));      // mono
        Assert.Equal(16000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24)));
        // The byte rate is 16000 samples a second times two bytes in one channel.
        Assert.Equal(32000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(28)));
        Assert.Equal(16, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(34)));
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        // The data chunk length is 3 samples × 2 bytes.
        Assert.Equal(6, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40)));
        Assert.Equal(16384, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(46)));
        Assert.Equal(-32767, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(48)));
    }

    [Fact]
    public void StreamedThinkingIsHiddenEvenWhenItsTagsAreSplit()
    {
        var filter = new ThinkFilter();
        // The tags arrive cut across chunk boundaries, so the filter has to hold back a partial
        // tag until the next chunk decides it. The trailing "<" followed by "3" is never a tag,
        // and Flush must still release it.
        var shown = string.Concat(new[] { "Hi <thi", "nk>secret</th", "ink> there <", "3" }.Select(filter.Push)) + filter.Flush();

        // The two spaces show that only the tag and its contents are removed, and the text on
        // either side is kept untouched.
        Assert.Equal("Hi  there <3", shown);
    }

    [Theory]
    [InlineData("<think>plan</think>\n Yes ", "Yes")]
    [InlineData("the template opened it</think>Yes", "Yes")]
    [InlineData("Yes<think>cut off by the token cap", "Yes")]
    public void TheAnswerIsWhatIsLeftWithoutReasoning(string reply, string answer) =>
        Assert.Equal(answer, Texts.CleanAnswer(reply));

    [Theory]
    [InlineData("\"No.\"", "no")]
    [InlineData("<think>yes or no?</think>I would say yes, clearly", "yes")]
    [InlineData("yes and no", null)]
    [InlineData("yesterday", null)]
    public void AChoiceIsReadBackOnlyWhenExactlyOneIsNamed(string reply, string expected) =>
        Assert.Equal(expected, Texts.MatchChoice(reply, ["yes", "no"]));

    [Theory]
    [InlineData("google/gemma-3-1b-it:free", "google/gemma-3-1b-it", true)]
    [InlineData("gemma-3-1b-it", "Google/Gemma-3-1B-IT", true)]
    [InlineData("llama3.2:3b", "llama3.2:1b", false)]
    [InlineData("meta/gemma-3-1b-it", "google/gemma-3-1b-it", false)]
    [InlineData("", "", false)]
    public void ASiteNameMatchesTheModelWithOrWithoutVendorOrVariant(string wanted, string model, bool matches) =>
        Assert.Equal(matches, ModelNames.Matches(wanted, model));

    [Theory]
    [InlineData("lmstudio-community/gemma-3-1b-it-GGUF@q4_k_m", "gemma-3-1b-it")]
    [InlineData("hf.co/unsloth/Qwen3-4B-GGUF:Q4_K_M", "qwen3-4b")]
    [InlineData("gemma3:1b", "gemma3-1b")]
    [InlineData("llama3.2:latest", "llama3.2")]
    public void ALocalIdIsGuessedToItsUsualName(string local, string usual) =>
        Assert.Equal(usual, ModelNames.FromLocal(local));

    [Fact]
    public void OneModelOnOneServerHasOneIdHoweverTheServerIsWritten()
    {
        var plain = SourceIds.OpenAiCompatible("ollama", "llama3.2", null);

        // Case, surrounding spaces and writing the default local endpoint with a trailing slash
        // all yield the same id as passing no endpoint. A different capability, or a different
        // base URL for an API source, yields a different id.
        Assert.Equal(plain, SourceIds.OpenAiCompatible("Ollama", " llama3.2 ", "http://127.0.0.1:11434/v1/"));
        Assert.NotEqual(plain, SourceIds.OpenAiCompatible("ollama", "llama3.2", null, "audio.transcribe"));
        Assert.NotEqual(SourceIds.Api("custom", "m", "https://a.example/v1"), SourceIds.Api("custom", "m", "https://b.example/v1"));
    }

    [Theory]
    [InlineData("  Claude\u202E edoC \n agent ", "Claude edoC agent")]
    [InlineData("\u200B \t", null)]
    public void ALabelFromOutsideIsOneVisibleLine(string given, string shown) =>
        Assert.Equal(shown, SourceLabels.Clean(given));

    [Theory]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0 }, "image/png")]
    [InlineData(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0, 0, 0, (byte)'W', (byte)'E', (byte)'B', (byte)'P' }, "image/webp")]
    [InlineData(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0, 0, 0, (byte)'W', (byte)'A', (byte)'V', (byte)'E' }, null)]
    [InlineData(new byte[] { 0x3C, 0x73, 0x76, 0x67 }, null)]
    public void OnlyPngJpegWebpAndGifPicturesAreRecognised(byte[] data, string mime) =>
        Assert.Equal(mime, Pictures.Detect(data));
}
