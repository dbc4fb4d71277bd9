/*
 * Tests HostRelay by playing both of its ends. Browser writes length-prefixed frames into the
 * relay's input over anonymous pipes and reads frames from its output. The wallet's end is either
 * a FrameServer on a named pipe or socket, or absent. The first test checks that a call's reply is
 * followed by its pictures, sent as indexed base64 frames, before the next reply. The second
 * checks the answers the host gives on its own when the connector finds no wallet, including that
 * a frame without an id gets no answer.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Host;
using Calrizo.Wallet.Protocol;
using Xunit;

namespace Calrizo.Wallet.Tests;

// calrizo-host relays the browser's frames to the wallet's pipe and every frame of the reply back.
public class HostRelayTests
{
    // The browser's side: frames into the relay's stdin, frames out of its stdout.
    private sealed class Browser : IDisposable
    {
        /// <summary>
        /// The test keeps the server ends and gives their client handles to the relay with the
        /// direction reversed: the relay reads what _toRelay writes and writes what _fromRelay
        /// reads.
        /// </summary>
        private readonly AnonymousPipeServerStream _toRelay = new(PipeDirection.Out);
        private readonly AnonymousPipeServerStream _fromRelay = new(PipeDirection.In);
        public readonly Task Relay;

        public Browser(IWalletConnector connector) => Relay = new HostRelay(
            new AnonymousPipeClientStream(PipeDirection.In, _toRelay.ClientSafePipeHandle),
            new AnonymousPipeClientStream(PipeDirection.Out, _fromRelay.ClientSafePipeHandle), connector).RunAsync();

        public Task Send(string json) => Framing.WriteAsync(_toRelay, Encoding.UTF8.GetBytes(json));

        /// <summary>
        /// Each read waits at most 20 seconds, so a missing frame fails the test instead of hanging
        /// it.
        /// </summary>
        public async Task<JsonObject> Next() =>
            JsonNode.Parse((await Framing.ReadAsync(_fromRelay).WaitAsync(TimeSpan.FromSeconds(20)))!)!.AsObject();

        public void Dispose() { _toRelay.Dispose(); _fromRelay.Dispose(); }
    }

    [Fact]
    public async Task AReplyAndItsPictureFramesReachTheBrowser()
    {
        // Windows takes a bare pipe name. Elsewhere the name is a socket file path in the temp
        // folder, with the Guid cut to eight characters to keep the path short.
        var name = OperatingSystem.IsWindows() ? "calrizo-test-" + Guid.NewGuid().ToString("N")
            : Path.Combine(Path.GetTempPath(), "cz-" + Guid.NewGuid().ToString("N")[..8] + ".sock");
        // A 500,000-byte random picture and a three-byte one. Three image frames are read for
        // these two pictures, so the large one spans more than one frame.
        byte[][] drawn = [new byte[500_000], [1, 2, 3]];
        Random.Shared.NextBytes(drawn[0]);
        // The wallet: pictures for a call, its own status otherwise.
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var wallet = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            await new FrameServer((message, pictures, _) =>
            {
                if (message.Type != "call") return Task.FromResult<JsonNode>(new JsonObject { ["running"] = true });
                foreach (var picture in drawn) pictures.Add(picture);
                return Task.FromResult<JsonNode>(new JsonObject
                {
                    ["ok"] = true,
                    ["output"] = new JsonObject { ["images"] = new JsonArray(new JsonObject { ["mime"] = "image/png" }, new JsonObject { ["mime"] = "image/webp" }) },
                });
            }, 4).ServeAsync(server, CancellationToken.None);
        });
        using var browser = new Browser(new Connector(name));

        await browser.Send("{\"id\":7,\"type\":\"call\",\"origin\":\"https://a.example\",\"payload\":{\"skill\":\"image.generate\"}}");
        var reply = await browser.Next();
        Assert.Equal(("response", 7), (reply["type"]!.GetValue<string>(), reply["id"]!.GetValue<int>()));
        var received = new[] { new MemoryStream(), new MemoryStream() };
        // Each frame's bytes go to the stream picked by its index, so the parts of the large
        // picture are joined in the order they arrive.
        for (var frame = 0; frame < 3; frame++)
        {
            var part = await browser.Next();
            Assert.Equal(("image", 7), (part["type"]!.GetValue<string>(), part["id"]!.GetValue<int>()));
            received[part["index"]!.GetValue<int>()].Write(Convert.FromBase64String(part["data"]!.GetValue<string>()));
        }
        Assert.Equal(drawn[0], received[0].ToArray());
        Assert.Equal(drawn[1], received[1].ToArray());
        // The next request's reply comes straight after the pictures.
        await browser.Send("{\"id\":\"s\",\"type\":\"status\"}");
        Assert.True((await browser.Next())["result"]!["running"]!.GetValue<bool>());
        // Disposing the browser closes both pipes, and the relay task is then expected to finish
        // within 20 seconds.
        browser.Dispose();
        await browser.Relay.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Theory]
    [InlineData("status", "{\"running\":false,\"host\":\"0.1.0\"}", 1)]
    [InlineData("call", "{\"ok\":false,\"error\":\"unavailable\",\"message\":\"The wallet is not running or did not answer.\"}", 1)]
    [InlineData("link", "{\"ok\":false,\"error\":\"unsupported\",\"message\":\"The wallet does not take 'link' messages.\"}", 0)]
    public async Task WithoutTheWalletTheHostAnswersItself(string type, string answer, int asked)
    {
        // A connector with no name finds no wallet. Asked counts its attempts: 1 for status and
        // call, and 0 for link, which the host refuses without trying the wallet.
        var connector = new Connector(null);
        using var browser = new Browser(connector);
        // A frame without an id gets no answer at all.
        await browser.Send("{\"type\":\"status\"}");
        await browser.Send($"{{\"id\":3,\"type\":\"{type}\",\"payload\":{{}}}}");
        var reply = await browser.Next();
        Assert.Equal(3, reply["id"]!.GetValue<int>());
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(answer), reply["result"]));
        Assert.Equal(asked, connector.Asked);
    }
}
