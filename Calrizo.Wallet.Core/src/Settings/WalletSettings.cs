namespace Calrizo.Wallet.Settings;

/// <summary>
/// Everything the visitor decided, kept as one JSON file by <see cref="SettingsStore"/>. Every member has
/// a default, so a file written by an older wallet, or none at all, reads as a working wallet.
/// </summary>
public sealed class WalletSettings
{
    public List<SiteRecord> Sites { get; set; } = [];

    /// <summary>Added sources, and the switches of built-in ones (those have no Kind).</summary>
    public List<SourceSetting> Sources { get; set; } = [];

    public List<SkillChain> Chains { get; set; } = [];
    public List<AgentRecord> Agents { get; set; } = [];
    public Limits Limits { get; set; } = new();
    public EverywhereSettings Everywhere { get; set; } = new();
    public GuardSettings Guard { get; set; } = new();

    /// <summary>The wallet only uses models that already run; it never starts one.</summary>
    public bool NeverStartModels { get; set; }

    /// <summary>A site's models are warmed up when it connects, so the first answer comes sooner.</summary>
    public bool WarmUpOnConnect { get; set; } = true;

    /// <summary>The record of an origin, or null when the wallet has none.</summary>
    public SiteRecord? Site(string origin) => Sites.FirstOrDefault(s => s.Origin == origin);

    /// <summary>The setting of a source, or null when the wallet has none.</summary>
    public SourceSetting? Source(string id) => Sources.FirstOrDefault(s => s.Id == id);

    /// <summary>A source with no setting counts as on.</summary>
    public bool IsOn(string id) => Source(id)?.Enabled ?? true;

    /// <summary>Adds the record unless its origin has one; returns the record the wallet keeps.</summary>
    public SiteRecord AddSite(SiteRecord record)
    {
        if (Site(record.Origin) is { } kept) return kept;
        Sites.Add(record);
        return record;
    }
}

public enum SiteStatus
{
    /// <summary>Seen, never decided.</summary>
    Undecided,
    Allowed,
    Declined,
    Blocked,
}

/// <summary>What the wallet knows and decided about one site.</summary>
public sealed class SiteRecord
{
    public string Origin { get; set; } = "";
    public SiteStatus Status { get; set; }
    public List<string> Skills { get; set; } = [];

    /// <summary>The site's own models per skill; a skill without an entry uses the routes.</summary>
    public List<SiteModels> Models { get; set; } = [];

    /// <summary>Budget per session, as money (Money.ToSpec).</summary>
    public string? Budget { get; set; }

    /// <summary>Money per day and calls per day for this site; null follows the wallet's limits.</summary>
    public string? PerDay { get; set; }
    public int? CallsPerDay { get; set; }

    public bool AutoDecide { get; set; }
    public bool Paused { get; set; }
    public DateTimeOffset? PausedAt { get; set; }
    public string? PauseReason { get; set; }

    /// <summary>Requests held without a click since the visitor last looked.</summary>
    public int QuietRequests { get; set; }
    public DateTimeOffset? LastRequest { get; set; }
    public DateTimeOffset? UnseenAt { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }

    /// <summary>Paid fallbacks run for this site without asking.</summary>
    public bool PaidAllowed { get; set; }
    public bool ShowModelNames { get; set; } = true;
    public bool TrustAgentRequests { get; set; }

    /// <summary>The visitor's answer on the site's stated goal for an agent; null when never asked.</summary>
    public bool? AgentPurposeOk { get; set; }

    public string? Summary { get; set; }
    public string? Privacy { get; set; }
    public List<string> Languages { get; set; } = [];
    public string? ExpectedCost { get; set; }

    /// <summary>The text limits the site last asked for.</summary>
    public AskedLimits? Asked { get; set; }

    /// <summary>The site's own text limits; null follows the wallet's.</summary>
    public int? TextInputChars { get; set; }
    public int? TextAnswerTokens { get; set; }
    public int? TextCallSeconds { get; set; }
    public int? ParallelCalls { get; set; }
    public int? CallsPerMinute { get; set; }

    public SiteModels? ModelsFor(string skill) => Models.FirstOrDefault(m => m.Skill == skill);
}

/// <summary>The sources one site was given for one skill, in order, and the model names it asked for.</summary>
public sealed class SiteModels
{
    public string Skill { get; set; } = "";
    public List<string> SourceIds { get; set; } = [];
    public string[]? Ask { get; set; }
}

/// <summary>The text limits a site asked for in its request; null where it asked nothing.</summary>
public sealed class AskedLimits
{
    public int? InputChars { get; set; }
    public int? AnswerTokens { get; set; }
    public int? CallSeconds { get; set; }
    public int? ParallelCalls { get; set; }
    public int? CallsPerMinute { get; set; }
}

/// <summary>
/// The wallet's limits. Money is kept as Money.ToSpec text. The text limits are those of every site
/// that has none of its own; null leaves the wallet's defaults.
/// </summary>
public sealed class Limits
{
    public string WalletPerDay { get; set; } = Money.ToSpec(1.00m);
    public string SitePerDay { get; set; } = Money.ToSpec(0.20m);
    public string DefaultSessionBudget { get; set; } = Money.ToSpec(0.20m);
    public int SiteCallsPerDay { get; set; } = 200;

    /// <summary>A site unused this long is paused; 0 never pauses.</summary>
    public int PauseUnusedAfterHours { get; set; } = 168;

    public int? TextInputChars { get; set; }
    public int? TextAnswerTokens { get; set; }
    public int? TextCallSeconds { get; set; }
    public int? ParallelCalls { get; set; }
    public int? CallsPerMinute { get; set; }
}

/// <summary>An agent that asked to manage the wallet over MCP, and the visitor's answer.</summary>
public sealed class AgentRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>"allowed" or "blocked".</summary>
    public string Status { get; set; } = "allowed";
    public bool FullAccess { get; set; }
    public DateTimeOffset? LastUsed { get; set; }
    public string ExecutablePath { get; set; } = "";
}
