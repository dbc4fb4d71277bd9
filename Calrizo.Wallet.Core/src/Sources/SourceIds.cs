namespace Calrizo.Wallet.Sources;

/// <summary>
/// The one place source ids are made, so a source built from a setting, the setting itself and a
/// model offered on the first screen agree on the id, and adding the same model twice finds the
/// first.
/// </summary>
public static class SourceIds
{
    /// <summary>
    /// A model on an OpenAI-compatible server: kind, model and server, e.g.
    /// <c>ollama:llama3.2@http://127.0.0.1:11434</c>. A speech source adds its skill, so the same
    /// model can be a text source and a speech source side by side.
    /// </summary>
    public static string OpenAiCompatible(string kind, string model, string? endpoint, string skill = "text.generate")
    {
        var k = kind.Trim().ToLowerInvariant();
        return k + ":" + model.Trim() + "@" + Server(k, endpoint) + (skill == "text.generate" ? "" : "#" + skill);
    }

    /// <summary>
    /// A model behind an API key: <c>api:openai:gpt-4o</c>. A custom service names its server too,
    /// since every custom server is another service.
    /// </summary>
    public static string Api(string service, string model, string? endpoint)
    {
        var s = service.Trim().ToLowerInvariant();
        return "api:" + s + ":" + model.Trim() + (s == ApiServices.Custom ? "@" + Server(s, endpoint) : "");
    }

    /// <summary>
    /// The server in one spelling: lower case, no trailing slash, no trailing <c>/v1</c> (Ollama is
    /// written both ways), and the runtime's default address where none is given. These defaults
    /// are the same as the adapters' (OpenAiCompatibleSource.DefaultEndpoint).
    /// </summary>
    private static string Server(string kind, string? endpoint)
    {
        var address = endpoint?.Trim() is { Length: > 0 } given ? given : kind switch
        {
            "lmstudio" => "http://127.0.0.1:1234/v1",
            "ollama" => "http://127.0.0.1:11434",
            _ => "",
        };
        address = address.TrimEnd('/').ToLowerInvariant();
        return address.EndsWith("/v1", StringComparison.Ordinal) ? address[..^3] : address;
    }
}
