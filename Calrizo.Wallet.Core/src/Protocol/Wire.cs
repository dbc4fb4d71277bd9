using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Protocol;

/// <summary>
/// One request on the wire: the browser's own id, its type, the page's origin, the payload and
/// whether a person's gesture started it.
/// </summary>
public sealed record WireMessage(JsonNode Id, string Type, string Origin, JsonObject Payload, bool UserActivation);

/// <summary>
/// The messages between browser, host and wallet. A request is
/// {id, type, origin, payload, userActivation}; its reply is {id, type: "response", result},
/// built only by <see cref="Response"/>.
/// </summary>
public static class Wire
{
    /// <summary>The types a browser may send on to the wallet; the host answers any other itself.</summary>
    public static readonly IReadOnlySet<string> BrowserTypes =
        new HashSet<string>(StringComparer.Ordinal) { "status", "open", "request", "call", "release" };

    /// <summary>Frames from outside are parsed with duplicate names refused, so reading them later cannot throw.</summary>
    internal static readonly JsonDocumentOptions Strict = new() { AllowDuplicateProperties = false };

    public static bool FromBrowser(string type) => BrowserTypes.Contains(type);

    /// <summary>
    /// The id and type of a frame without taking the rest apart. False for a frame that is not a
    /// JSON object with a string type and a string or number id.
    /// </summary>
    public static bool TryPeek(byte[] frame, out JsonNode? id, out string type)
    {
        var found = TryRead(frame, out var message);
        id = message?.Id;
        type = message?.Type ?? "";
        return found;
    }

    /// <summary>The whole request; missing origin and payload read as empty, userActivation as false.</summary>
    public static bool TryRead(byte[] frame, out WireMessage? message)
    {
        message = null;
        JsonObject? node;
        try { node = JsonNode.Parse(frame, null, Strict) as JsonObject; }
        catch (JsonException) { return false; }
        if (node?["type"] is not JsonValue typeNode || !typeNode.TryGetValue<string>(out var type)) return false;
        if (node["id"] is not JsonValue id || id.GetValueKind() is not (JsonValueKind.String or JsonValueKind.Number)) return false;
        var origin = node["origin"] is JsonValue o && o.TryGetValue<string>(out var text) ? text : "";
        var payload = node["payload"] as JsonObject ?? new JsonObject();
        // Detached from the parsed frame, so the message's parts can go into other documents.
        node.Remove("payload");
        var activation = node["userActivation"] is JsonValue a && a.TryGetValue<bool>(out var gesture) && gesture;
        message = new WireMessage(id.DeepClone(), type, origin, payload, activation);
        return true;
    }

    /// <summary>
    /// What a type gets when the wallet cannot answer it: a wallet type says the wallet is not
    /// there, any other type that it is not taken.
    /// </summary>
    public static JsonNode Fallback(string type) => FromBrowser(type)
        ? new JsonObject { ["ok"] = false, ["error"] = "unavailable", ["message"] = "The wallet is not running or did not answer." }
        : new JsonObject { ["ok"] = false, ["error"] = "unsupported", ["message"] = $"The wallet does not take '{type}' messages." };

    /// <summary>The reply frame to the request with this id.</summary>
    public static byte[] Response(JsonNode? id, JsonNode result) => JsonSerializer.SerializeToUtf8Bytes(new JsonObject
    {
        ["id"] = id?.DeepClone(),
        ["type"] = "response",
        // A result that already sits in another document is copied rather than moved.
        ["result"] = result?.Parent is null ? result : result.DeepClone(),
    });
}
