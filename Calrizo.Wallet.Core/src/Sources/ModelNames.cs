using System.Text.RegularExpressions;

namespace Calrizo.Wallet.Sources;

/// <summary>How model names are compared: the catalogue's ids, the names sites ask for, and the ids
/// local runtimes print.</summary>
public static class ModelNames
{
    /// <summary>OpenRouter's variants of one model (<c>vendor/model:free</c>): the same model.</summary>
    private static readonly HashSet<string> Variants = new(StringComparer.Ordinal)
    {
        "free", "beta", "extended", "thinking", "nitro", "floor", "online", "exacto",
    };

    /// <summary>Publishers that only repackage other vendors' models; their name is not the model's.</summary>
    private static readonly HashSet<string> Repackers = new(StringComparer.Ordinal)
    {
        "lmstudio-community", "mlx-community", "bartowski", "unsloth", "thebloke", "ggml-org",
    };

    /// <summary>A quantisation or file-format tail: <c>-GGUF</c>, <c>.Q4_K_M</c>, <c>-4bit</c>.</summary>
    private static readonly Regex FormatTail = new(@"([-_.](gguf|mlx|q\d\w*|iq\d\w*|f16|bf16|fp16|fp8|\d+bit))+$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The one spelling a name is compared in: trimmed, lower case, without an OpenRouter variant.
    /// Empty for a null or blank name.
    /// </summary>
    public static string Canon(string? name)
    {
        var id = (name ?? "").Trim().ToLowerInvariant();
        var colon = id.LastIndexOf(':');
        return colon > 0 && Variants.Contains(id[(colon + 1)..]) ? id[..colon] : id;
    }

    /// <summary>
    /// Whether the name a site asked for is this model. A name without its vendor matches the
    /// same model with one: <c>gemma-3-1b-it</c> is <c>google/gemma-3-1b-it</c>.
    /// </summary>
    public static bool Matches(string? wanted, string? modelId)
    {
        var a = Canon(wanted);
        var b = Canon(modelId);
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b) return true;
        return (!a.Contains('/') || !b.Contains('/')) && Bare(a) == Bare(b);
    }

    /// <summary>
    /// The usual name guessed from a local runtime's id: without a download host, a repackager,
    /// an LM Studio <c>@quant</c>, Ollama's <c>:latest</c> or a quantisation tail, and Ollama's
    /// size tag joined with a dash (<c>gemma3:1b</c> is <c>gemma3-1b</c>).
    /// </summary>
    public static string FromLocal(string? localId)
    {
        var id = Canon(localId);
        foreach (var host in new[] { "hf.co/", "huggingface.co/" })
        {
            if (id.StartsWith(host, StringComparison.Ordinal)) id = id[host.Length..];
        }
        var at = id.IndexOf('@');
        if (at > 0) id = id[..at];
        var colon = id.LastIndexOf(':');
        if (colon > 0)
        {
            var tag = id[(colon + 1)..];
            id = tag == "latest" || FormatTail.Match("-" + tag) is { Success: true, Index: 0 }
                ? id[..colon] : id[..colon] + "-" + tag;
        }
        id = FormatTail.Replace(id, "");
        var slash = id.IndexOf('/');
        if (slash > 0 && Repackers.Contains(id[..slash])) id = id[(slash + 1)..];
        return id;
    }

    /// <summary>The name a catalogue row is shown by: its own name, else its id.</summary>
    public static string Display(string id, string? name) =>
        string.IsNullOrWhiteSpace(name) ? id : name.Trim();

    private static string Bare(string id) => id[(id.LastIndexOf('/') + 1)..];
}
