namespace Calrizo.Wallet.Settings;

/// <summary>
/// One source as the visitor set it up: where the model runs, what it is for and whether it is on.
/// A built-in source has a setting without a Kind, which holds only its switches.
/// </summary>
public sealed class SourceSetting
{
    public string Id { get; set; } = "";

    /// <summary>lmstudio, ollama, openai-compatible, openrouter, api or agent; null for a built-in source.</summary>
    public string? Kind { get; set; }
    public string? Model { get; set; }

    /// <summary>The model's known name, when the runtime's name for it says nothing.</summary>
    public string? ModelId { get; set; }
    public string? Endpoint { get; set; }
    public string? Label { get; set; }

    /// <summary>The label was written by an agent, not by the visitor.</summary>
    public bool LabelFromAgent { get; set; }

    /// <summary>The API service of an "api" source (ApiServices).</summary>
    public string? Service { get; set; }

    /// <summary>The name of the source's key in the secret store; null uses the kind's own.</summary>
    public string? SecretRef { get; set; }

    /// <summary>The skills it serves; none counts as text.generate.</summary>
    public List<string> Skills { get; set; } = [];

    /// <summary>The languages it understands; null for any.</summary>
    public List<string>? Languages { get; set; }

    /// <summary>What the model reads and makes, in the visitor's word; null when not said.</summary>
    public List<string>? Inputs { get; set; }
    public List<string>? Outputs { get; set; }

    public bool Enabled { get; set; } = true;
    public bool AddedByAgent { get; set; }

    /// <summary>The visitor confirmed the endpoint of an agent-added source, with the addresses it had then.</summary>
    public bool EndpointConfirmed { get; set; }
    public List<string>? ConfirmedAddresses { get; set; }
    public string? ConfirmedAddressClass { get; set; }

    /// <summary>An agent program as a source: its command, its flavour and the model it is told to use.</summary>
    public string? AgentCommand { get; set; }
    public string? AgentFlavor { get; set; }
    public string? AgentModel { get; set; }

    /// <summary>The model may think before it answers, within ThinkingBudget tokens (0 is no limit).</summary>
    public bool Thinking { get; set; } = true;
    public int ThinkingBudget { get; set; } = 2000;

    /// <summary>In the default set a site that asks for several models is offered first.</summary>
    public bool Offer { get; set; } = true;
}

/// <summary>The route of one skill, for one language or (null) for any: the stops tried in order.</summary>
public sealed class SkillChain
{
    public string Skill { get; set; } = "";
    public string? Language { get; set; }
    public List<ChainStop> Stops { get; set; } = [];
}

/// <summary>One stop of a route. A paid source that asks first runs only after the visitor says yes.</summary>
public sealed class ChainStop
{
    public string SourceId { get; set; } = "";
    public bool AskBeforePaid { get; set; } = true;
    public bool Enabled { get; set; } = true;
}
