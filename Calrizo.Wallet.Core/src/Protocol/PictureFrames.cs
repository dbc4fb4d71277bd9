using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Protocol;

/// <summary>
/// How the daemon's pictures travel the native-messaging channel's frame cap:
/// base64 in 393,216-byte pieces.
/// </summary>
public static class PictureFrames
{
    /// <summary>The base64 text's cap per frame, below the channel's own.</summary>
    public const int PartChars = 512 * 1024;

    /// <summary>The raw bytes per frame, whose base64 fills <see cref="PartChars"/>.</summary>
    private const int PartBytes = PartChars / 4 * 3;

    /// <summary>
    /// One 'image' frame per piece of each picture the result lists, in order.
    /// A result without images sends nothing.
    /// </summary>
    public static IEnumerable<JsonObject> Of(JsonNode id, JsonObject result,
        IReadOnlyList<byte[]> pictures)
    {
        // Nothing runs until the frames are enumerated. A result without an output.images array
        // yields none.
        if (result["output"]?["images"] is not JsonArray images) yield break;
        // Pictures and image entries are paired by position; extras on either side are dropped.
        for (var index = 0; index < pictures.Count && index < images.Count; index++)
        {
            var mime = images[index]?["mime"]?.GetValue<string>() ?? "";
            var data = pictures[index];
            // Rounds up, and an empty picture still sends one frame with empty data. For example,
            // 1,000,000 bytes give 3 frames of 393,216, 393,216 and 213,568 bytes.
            var parts = Math.Max(1, (data.Length + PartBytes - 1) / PartBytes);
            for (var seq = 0; seq < parts; seq++)
            {
                var at = seq * PartBytes;
                yield return new JsonObject
                {
                    ["type"] = "image",
                    ["id"] = id.DeepClone(),
                    ["index"] = index,
                    ["seq"] = seq,
                    ["of"] = parts,
                    ["mime"] = mime,
                    ["data"] = Convert.ToBase64String(data.AsSpan(at, Math.Min(PartBytes, data.Length - at))),
                };
            }
        }
    }

    /// <summary>Whether there are pictures to send and the result reports success.</summary>
    public static bool Carries(JsonNode result, ICollection<byte[]> pictures) =>
        pictures.Count > 0 && result is JsonObject payload
        && payload["ok"] is JsonValue ok && ok.TryGetValue<bool>(out var succeeded)
        && succeeded;
}
