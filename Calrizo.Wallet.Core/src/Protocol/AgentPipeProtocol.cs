using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Protocol;

/// <summary>
/// The messages of the agent pipe between the MCP bridge and the wallet: one JSON object per
/// frame.
/// </summary>
public static class AgentPipeProtocol
{
    public static byte[] Serialize(JsonObject message) => JsonSerializer.SerializeToUtf8Bytes(message);

    /// <summary>The object in a frame, or null for anything else; never throws.</summary>
    public static JsonObject? Parse(byte[] frame)
    {
        try { return JsonNode.Parse(frame, null, Wire.Strict) as JsonObject; }
        catch (Exception error) when (error is JsonException or ArgumentException or InvalidOperationException) { return null; }
    }

    public static JsonObject Error(string message) => new() { ["ok"] = false, ["error"] = message };
}
