using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Protocol;

/// <summary>
/// Hands a link to the wallet that is already running, over its pipe, as a "link" request.
/// </summary>
public static class LinkHandOff
{
    /// <summary>True when the running wallet answered that it took the link.</summary>
    public static bool Send(string pipeName, string link, bool userActivation)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(2000);
            var request = new JsonObject
            {
                ["id"] = 1,
                ["type"] = "link",
                ["origin"] = "",
                ["payload"] = new JsonObject { ["url"] = link },
                ["userActivation"] = userActivation,
            };
            Framing.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(request)).GetAwaiter().GetResult();
            // The wallet may be busy with a prompt; ten seconds is long enough for it to take a link.
            var reply = Framing.ReadAsync(pipe, 64 * 1024).WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
            return reply is not null && JsonNode.Parse(reply)?["result"]?["accepted"] is JsonValue accepted
                && accepted.TryGetValue<bool>(out var taken) && taken;
        }
        catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException
                                          or InvalidDataException or JsonException)
        {
            return false;
        }
    }
}
