using System.Text;
using Calrizo.Wallet.Protocol;
using Xunit;

namespace Calrizo.Wallet.Tests;

// Frames are a 4-byte little-endian length and UTF-8 JSON; what comes off a pipe never throws past Parse.
public class ProtocolTests
{
    [Fact]
    public async Task FramesRoundTripAndTheCleanEndReadsNull()
    {
        var stream = new MemoryStream();
        await Framing.WriteAsync(stream, Encoding.UTF8.GetBytes("{\"id\":1}"));
        await Framing.WriteAsync(stream, []);
        Assert.Equal(new byte[] { 8, 0, 0, 0 }, stream.ToArray()[..4]);
        stream.Position = 0;
        Assert.Equal("{\"id\":1}", Encoding.UTF8.GetString((await Framing.ReadAsync(stream))!));
        Assert.Empty((await Framing.ReadAsync(stream))!);
        Assert.Null(await Framing.ReadAsync(stream));
    }

    [Theory]
    [InlineData(new byte[] { 9, 0, 0, 0, 1 }, typeof(InvalidDataException))]
    [InlineData(new byte[] { 0, 0, 0, 0x80 }, typeof(InvalidDataException))]
    [InlineData(new byte[] { 4, 0, 0, 0, 1, 2 }, typeof(EndOfStreamException))]
    [InlineData(new byte[] { 4, 0 }, typeof(EndOfStreamException))]
    public async Task AFrameOverTheLimitOrCutShortThrows(byte[] bytes, Type error) =>
        await Assert.ThrowsAsync(error, () => Framing.ReadAsync(new MemoryStream(bytes), 8));

    [Theory]
    [InlineData("not json")]
    [InlineData("[1]")]
    [InlineData("{\"a\":1,\"a\":2}")]
    [InlineData("\"text\"")]
    public void AgentPipeParseGivesNullForWhatIsNotOneObject(string frame) =>
        Assert.Null(AgentPipeProtocol.Parse(Encoding.UTF8.GetBytes(frame)));
}

// A fresh account has no ~/.local/share yet; the wallet, the host and the bridge still agree on a home
// under it. It changes the process's environment, so it runs alone, after the parallel tests.
[CollectionDefinition(nameof(FreshAccount), DisableParallelization = true)]
[Collection(nameof(FreshAccount))]
public class FreshAccount
{
    [Fact]
    public void TheHomeIsMadeUnderTheUsersDataFolder()
    {
        string[] names = [WalletPaths.HomeVariable, "HOME", "XDG_DATA_HOME"];
        var saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
        var user = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Environment.SetEnvironmentVariable(WalletPaths.HomeVariable, null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("HOME", user);
            Assert.Equal(Path.Combine(user, ".local", "share", "CALRIZO"), WalletPaths.Home);
        }
        finally
        {
            for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]);
        }
    }
}
