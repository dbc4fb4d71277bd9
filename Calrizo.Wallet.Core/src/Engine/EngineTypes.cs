using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Engine;

/// <summary>The visitor's answer to the short notice.</summary>
public enum NoticeAnswer { Show, Decline, Block, TimedOut }

/// <summary>The visitor's answer to a paid source: this once, always for the site, or no.</summary>
public enum PaidAnswer { Once, Always, Refuse }

/// <summary>The visitor's answer to a request the guard held. Hold is the answer of a busy display.</summary>
public enum GuardAnswer { Allow, Trust, Refuse, TakeAway, Hold }

/// <summary>How well a model fits what a site asks, best first, so ordering by it puts the best on top.</summary>
public enum FitState { Perfect, Fits, Unknown, Mismatch, Excluded, None }

/// <summary>What the site said about a model: it cannot work without it, it suggests it, or neither.</summary>
public enum ModelRole { Required, Recommended, Optional }

/// <summary>A paid source about to be used for a site: its name, the estimate and why the free ones did not do.</summary>
public sealed record PaidModel(string Origin, string Host, string SourceName, decimal Estimate, string Why);

/// <summary>A message with no answer; ActionText, when set, opens OpenPage of the settings.</summary>
public sealed record InfoModel(string Title, string Text, string? ActionText, string? OpenPage);

/// <summary>The "preparing your model" notice: the models being loaded for the site.</summary>
public sealed record PreparingModel(string Host, IReadOnlyList<string> Sources);

/// <summary>One model a grant hands a site: the name the site calls it by and the sources behind it, in order.</summary>
public sealed record GrantedModel(string Ref, IReadOnlyList<string> SourceIds);

/// <summary>A picture call: the request and what the caller takes back.</summary>
public sealed record PictureAsk(ImageRequest Request, int? MaxSide, int MaxBytes);

/// <summary>Makes a picture smaller: at most maxSide on its longer side and maxBytes long; null when it cannot.</summary>
public interface IPictureShrinker
{
    Picture? Shrink(Picture picture, int? maxSide, int maxBytes);
}

/// <summary>What one call holds of today's allowance for its origin until it ends: calls and money.</summary>
public sealed class DailyHold(string origin)
{
    public string Origin { get; } = origin;
    public int Calls { get; set; }
    public decimal Money { get; set; }
}

/// <summary>The daily money limits one call runs under; raising a limit during the call changes them.</summary>
public sealed class DayLimits(decimal sitePerDay, decimal walletPerDay)
{
    public decimal SitePerDay { get; set; } = sitePerDay;
    public decimal WalletPerDay { get; set; } = walletPerDay;
}

/// <summary>One panel for an origin that several requests wait on.</summary>
public sealed class SharedAsk
{
    public Task<JsonNode> Answer = Task.FromResult<JsonNode>(new JsonObject());
    public readonly CancellationTokenSource Cancel = new();
    public int Waiters;
}

/// <summary>
/// The sources a call tried, in order, each with one line: "Name: why". Keys tell the sources apart.
/// </summary>
public sealed class Route
{
    private readonly List<(string Key, string Line)> _lines = [];

    public void Add(string key, string line) => _lines.Add((key, line));

    /// <summary>The names of the sources tried before the first line of <paramref name="key"/>.</summary>
    public IReadOnlyList<string> Before(string key)
    {
        var at = _lines.FindIndex(l => l.Key == key);
        return _lines.Take(at < 0 ? _lines.Count : at).Where(l => l.Key != key)
            .Select(l => l.Line.Split(": ", 2)[0]).Distinct().ToList();
    }

    public IReadOnlyList<string> All() => _lines.Select(l => l.Line).ToList();
}

/// <summary>Web origins the wallet takes: https, or http on this computer only.</summary>
public static class Origins
{
    /// <summary>
    /// True for an origin written in its canonical form (scheme://host[:port], lower case, no path).
    /// <paramref name="host"/> is the host and port to show, empty when false; <paramref name="insecure"/>
    /// is true for plain http.
    /// </summary>
    public static bool TryParse(string? origin, out string host, out bool insecure)
    {
        host = "";
        insecure = false;
        if (origin is null || origin.Length > 300 || !Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http") || uri.UserInfo.Length > 0 || uri.AbsolutePath != "/"
            || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return false;
        var shown = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
        // A trailing slash, capitals or a default port written out are not the origin a browser sends.
        if (origin != uri.Scheme + "://" + shown) return false;
        insecure = uri.Scheme == "http";
        if (insecure && !uri.IsLoopback) return false;
        host = shown;
        return true;
    }
}
