namespace Calrizo.Wallet.Sources;

/// <summary>
/// Helpers for local OpenAI-compatible servers.
/// </summary>
public static class LocalRuntimes
{
    /// <summary>
    /// llama.app's default port and endpoint.
    /// </summary>
    public const int LlamaPort = 9931;
    /// <summary>
    /// The port here repeats LlamaPort, so change both together or IsLlama will stop recognising
    /// this default endpoint. Its loopback host is also required, since IsLlama checks IsLoopback
    /// as well as the port.
    /// </summary>
    public const string LlamaEndpoint = "http://127.0.0.1:9931/v1";
    public const string LlamaPage = "https://llama.app";

    /// <summary>True when an endpoint points at llama.app's default loopback
    /// port.</summary>
    public static bool IsLlama(string? endpoint) =>
        Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var u)
        && u.IsLoopback && u.Port == LlamaPort;

    /// <summary>"lmstudio", "ollama", or "openai-compatible" to its display
    /// name.</summary>
    public static string Name(string kind, string? endpoint) => kind switch
    {
        "lmstudio" => "LM Studio",
        "ollama" => "Ollama",
        // llama.app IS an OpenAI-compatible server at a loopback port - say
        // what it is rather than what the shape of its API is.
        "openai-compatible" when IsLlama(endpoint) => "Llama",
        _ => "OpenAI-compatible server"
    };
}
