using System.Text.Json;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Direct;

/// <summary>
/// What a site's link carries, once HandedLink has cleaned it:
/// <c>talnebex://connect?origin=ORIGIN&amp;port=PORT&amp;session=SESSION&amp;manifest=JSON</c>, each value
/// percent-encoded. The origin is the site asking; the port is where its end of the wallet's own
/// connection listens, on the origin's host; the session names the page waiting for the wallet, and
/// both show the check code made from it; the manifest is what the site asks, as a page sends it.
/// </summary>
public sealed record SiteLink(string Origin, int Port, string Session, JsonObject Manifest)
{
    private const string Start = "talnebex://connect?";

    /// <summary>The parts of a cleaned link, or false with a reason the person can act on.</summary>
    public static bool TryParse(string link, out SiteLink? parsed, out string why)
    {
        parsed = null;
        why = "That link is not one the wallet can use. Ask the site for a new one.";
        if (!link.StartsWith(Start, StringComparison.OrdinalIgnoreCase)) return false;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in link[Start.Length..].Split('&'))
        {
            var at = part.IndexOf('=');
            // A name given twice could mean either value, so the link means neither.
            if (at <= 0 || !values.TryAdd(part[..at], Uri.UnescapeDataString(part[(at + 1)..].Replace('+', ' ')))) return false;
        }
        if (!values.TryGetValue("origin", out var origin) || !Origins.TryParse(origin, out _, out _))
        {
            why = "That link does not say which site it is from. Ask the site for a new one.";
            return false;
        }
        if (!values.TryGetValue("port", out var portText) || !int.TryParse(portText, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535
            || !values.TryGetValue("session", out var session) || session.Length is < 16 or > 128
            || !session.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return false;
        JsonObject? manifest;
        try { manifest = values.TryGetValue("manifest", out var text) ? JsonNode.Parse(text, null, Wire.Strict) as JsonObject : null; }
        catch (JsonException) { manifest = null; }
        if (manifest is null) return false;
        parsed = new SiteLink(origin, port, session, manifest);
        why = "";
        return true;
    }
}
