using System.Text.Json;

namespace TalneBex.Internal;

internal static class JsonInput
{
    /// <summary>
    /// Parses one JSON text the way JSON.parse would, to any depth. Null text is no input at all: true, with an absent
    /// element, so a missing state reads as a new session. Text that is not JSON gives false.
    /// </summary>
    public static bool TryParse(string text, out JsonElement element)
    {
        element = default;
        if (text == null) return true;
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = int.MaxValue });
            element = document.RootElement.Clone();
            return true;
        }
        catch (JsonException) { return false; }
    }
}
