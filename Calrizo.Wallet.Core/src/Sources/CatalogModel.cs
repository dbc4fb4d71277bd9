namespace Calrizo.Wallet.Sources;

/// <summary>
/// A model from the provider's catalogue: the context window to fit in and the price per token.
/// Either rate missing means the provider didn't say.
/// </summary>
public sealed record CatalogModel(string Id, string Name, int ContextLength,
    decimal? PromptPerToken, decimal? CompletionPerToken, long Created,
    IReadOnlyList<string>? InputModalities = null, IReadOnlyList<string>? OutputModalities = null)
{
    /// <summary>
    /// These are the assumed sizes of one turn, used only by TypicalAnswerCost.
    /// </summary>
    private const decimal TypicalPromptTokens = 1500m;
    private const decimal TypicalAnswerTokens = 700m;

    /// <summary>
    /// True only when both rates are known and zero.
    /// </summary>
    public bool Free => PromptPerToken == 0m && CompletionPerToken == 0m;

    /// <summary>
    /// Null unless both rates are known. For example, 0.000002 per prompt token and 0.000006 per
    /// completion token give 0.003 + 0.0042 = 0.0072.
    /// </summary>
    public decimal? TypicalAnswerCost => PromptPerToken is { } prompt && CompletionPerToken is { } completion
        ? prompt * TypicalPromptTokens + completion * TypicalAnswerTokens
        : null;

    /// <summary>
    /// Whether this model can serve the skill's request. <c>image.generate</c> needs an image
    /// in the output; every other skill needs a model that writes text. A model with no declared
    /// output modalities counts as a text model.
    /// </summary>
    public bool Serves(string skill) => skill == "image.generate"
        ? Modalities.DrawsPictures(OutputModalities)
        : Modalities.WritesText(OutputModalities);

    /// <summary>
    /// The model id in canonical form.
    /// </summary>
    public string Canonical => ModelNames.Canon(Id);
}
