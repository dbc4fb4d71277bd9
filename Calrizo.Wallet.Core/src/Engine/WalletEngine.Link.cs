using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Direct;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Engine;

public sealed partial class WalletEngine
{
    /// <summary>The longest link taken. Program cuts a longer one to one character past this, so it is still refused.</summary>
    public const int MaxLinkChars = 12 * 1024;

    /// <summary>
    /// A link opened from the browser or pasted: cleaned of what a copy wraps it in, held to the limit and
    /// parsed. A link refused is written down with the reason the caller gets.
    /// </summary>
    public SiteLink? ReadLink(string? text, bool handed, out string why)
    {
        if (HandedLink.TryNormalize(text ?? "", out var link, out why))
        {
            if (link.Length > MaxLinkChars) why = "That link is longer than 12,288 characters; no site's link is.";
            else if (SiteLink.TryParse(link, out var parsed, out why)) return parsed;
        }
        Log(new ActivityEntry { Kind = "link", Via = "link", Outcome = "invalid", Note = why + (handed ? " Pasted by hand." : "") });
        return null;
    }

    /// <summary>
    /// What the link asks goes the way of a page's request, by way of the link: the notice and the consent
    /// panel show it came by a link, with the check code made from its session.
    /// </summary>
    public Task<JsonNode> ByLinkAsync(SiteLink link, bool userActivation, bool handed, CancellationToken ct) =>
        BySiteAsync(link.Origin, "link", userActivation, handed, false, new JsonObject { ["manifest"] = link.Manifest.DeepClone() },
            ct, link.Session);

    /// <summary>A paired site's end took the wallet back: the manifest it was allowed, decided on its own or held.</summary>
    public Task<JsonNode> RenewAsync(Pairing pairing, CancellationToken ct) =>
        BySiteAsync(pairing.Origin, "link", false, false, true, new JsonObject { ["manifest"] = JsonNode.Parse(pairing.Manifest) }, ct);

    /// <summary>What became of the wallet's own connection to a site: connected, closed, error (the site refused it), failed.</summary>
    public void NoteLink(string origin, string outcome, string? note) =>
        Log(new ActivityEntry { Origin = origin, Kind = "link", Via = "link", Outcome = outcome, Note = note });

    /// <summary>The site may keep its connection: allowed and not paused.</summary>
    public bool Serves(string origin) => _store.Read(s => s.Site(origin) is { Status: SiteStatus.Allowed, Paused: false });

    /// <summary>A paired site is reconnected only while it is served and "decide on my own" is on.</summary>
    public bool RenewsOnItsOwn(string origin) =>
        _store.Read(s => s.Site(origin) is { Status: SiteStatus.Allowed, Paused: false, AutoDecide: true });
}
