using System.Text.RegularExpressions;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Sources;

/// <summary>
/// Loaded is true only when the runtime reported a load state and said loaded. LoadedKnown tells an
/// unloaded model apart from an unknown one.
/// </summary>
public sealed record LocalModelOffer(
    string Kind,
    string Endpoint,
    string RuntimeName,
    string Model,
    string ModelName,
    long? SizeBytes,
    bool Loaded,
    bool LoadedKnown,
    string SourceId);

/// The first screen: what this wallet can use right now, without the user writing anything.
///
/// Everything here is found, not typed: a local runtime that is already running, and a
/// model the user already has. Typing a provider and an address is the Custom expander,
/// and it stays there; a first screen that asks for those is asking and hoping.
public static class GetStarted
{
    /// <summary>The message a free service must show before it is added, in full and before any answers.</summary>
    public const string DemoWarning =
        "A free demo model answers on a public service, with no key and no sign-up: that service may keep "
        + "what you send, it is slow and limited, and it is not for private text. It answers only when none "
        + "of your own models does, and never for a site that asks for local-only privacy. Add it?";

    /// Models a runtime lists that are not a chat model: a recogniser, a synthesiser, an
    /// embedder and what follows them. Words, not sizes, because a size says nothing about
    /// what the model does: a 22 MB model can be a chat model and a 15 GB one can transcribe.
    private static readonly HashSet<string> NotTextWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "asr", "whisper", "parakeet", "wav2vec", "stt", "tts", "speech",
        "embed", "embedding", "embeddings", "rerank", "reranker",
    };

    /// The models already answering on this machine, gathered by discovery since the last
    /// scan. A model the user already has is just text they can type to, so when one
    /// answers at a runtime the wallet knows, the first screen is offering it.
    public static IReadOnlyList<LocalModelOffer> Local(
        IReadOnlyList<RuntimeInfo> runtimes,
        IReadOnlyList<SourceSetting> sources)
    {
        // Ids of sources already saved. An offer with one of these ids is not shown again.
        var have = sources.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        var offers = new List<LocalModelOffer>();
        // Runtimes that are not running offer nothing, so with none running the list is empty.
        foreach (var runtime in runtimes.Where(r => r.Running))
        {
            // Some runtimes only list a model under their native URL: Ollama is `/api`,
            // but its OpenAI surface is `/v1`, and a source has to be the one that speaks
            // the skill's format.
            var endpoint = runtime.Kind.Trim().ToLowerInvariant() == "ollama"
                ? runtime.Endpoint.Trim().TrimEnd('/') + "/v1"
                : runtime.Endpoint;
            foreach (var model in runtime.Models
                .OrderByDescending(m => m.LoadedKnown && m.Loaded).ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase))
            {
                // The id is the one a reinstall gets back, so asking again finds this
                // model rather than making a second copy of it.
                var offer = new LocalModelOffer(
                    runtime.Kind,
                    endpoint,
                    LocalRuntimes.Name(runtime.Kind, runtime.Endpoint),
                    model.Id,
                    model.Name,
                    model.SizeBytes,
                    model.LoadedKnown && model.Loaded,
                    model.LoadedKnown,
                    SourceIds.OpenAiCompatible(runtime.Kind, model.Id, endpoint, "text.generate"));
                // Words are matched whole. llama3.2:3b splits into llama3, 2 and 3b and is kept.
                // nomic-embed-text contains "embed" and is dropped.
                if (LooksLikeText(model.Id) && !have.Contains(offer.SourceId))
                {
                    offers.Add(offer);
                }
            }
        }
        return offers;
    }

    /// The no-key demo services, in the order the first screen shows them: the first is what
    /// asking adds, the second is an explicit choice. They are declared beside the registry
    /// they write into, because a declaration here that the registry does not know about is
    /// a service the boot never adds.
    public static IReadOnlyList<ApiService> DemoPresets => ApiServices.Demo;

    /// The model a free service that has one asks for. A service absent from the registry has
    /// no declared model, so the provider's own default goes: writing it as a model says something different from asking for the
    /// provider's choice, and the row then pins whatever the service next decides.
    public static string DemoModel(string service) => service.Trim().ToLowerInvariant() switch
    {
        "ovh" => "Mistral-Nemo-Instruct-2407",
        _ => "default",
    };

    /// A model the name says is not one that talks, by the words a runtime prints.
    /// Checked at the name and not at a size: a 22 MB whisper and a 15 GB gpt-oss are the
    /// things this is deciding between.
    public static bool LooksLikeText(string modelId) =>
        !Regex.Split(modelId, "[^A-Za-z0-9]+").Any(NotTextWords.Contains);

    /// Whether some saved model answers the skill a site asks about. The page speaks only when there is nothing for it.
    public static bool HasTextModel(WalletSettings settings) =>
        settings.Sources.Any(s => s.Kind is not null && s.Skills.Contains("text.generate"));
}
