namespace Calrizo.Wallet.Sources;

/// <summary>
/// A source's output modalities: the formats it can answer in.
/// </summary>
public static class Modalities
{
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Text" is not recognised. Null outputs count as
    /// text, but an empty list counts as neither text nor image.
    /// </summary>
    public const string Text = "text";
    public const string Image = "image";
    public const string Audio = "audio";

    /// <summary>
    /// Every modality a catalogue row might declare.
    /// </summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    {
        Text, Image, Audio,
    };

    /// <summary>
    /// A source writes text unless its outputs exclude <c>text</c>. A catalogue row with no
    /// declared outputs counts as a text model.
    /// </summary>
    public static bool WritesText(IReadOnlyList<string>? outputs) =>
        outputs is null || outputs.Contains(Text);

    /// <summary>Whether the source declares <c>image</c> among its outputs.</summary>
    public static bool DrawsPictures(IReadOnlyList<string>? outputs) =>
        outputs is not null && outputs.Contains(Image);
}
