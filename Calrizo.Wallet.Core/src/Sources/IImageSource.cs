namespace Calrizo.Wallet.Sources;

/// <summary>
/// A call for pictures: the prompt, the pictures to work from (sent in this order after the
/// prompt), how many to draw, and the aspect ratio (one of <see cref="Pictures.Aspects"/>) or null.
/// </summary>
public sealed record ImageRequest(string Prompt, IReadOnlyList<Picture> References, int Count, string? Aspect);

/// <summary>
/// The pictures a source drew. <see cref="Cost"/> is what the service reported, null when it did
/// not say.
/// </summary>
public sealed record ImageAnswer(IReadOnlyList<byte[]> Pictures, decimal? Cost, string? Detail = null);

/// <summary>A text source whose model can also draw.</summary>
public interface IImageSource : ITextSource
{
    /// <summary>Rough cost of one picture for this request, before it is sent.</summary>
    decimal EstimateImageCost(ImageRequest request);

    /// <summary>Draws; a call that brings back no picture throws.</summary>
    Task<ImageAnswer> GenerateImageAsync(ImageRequest request, CancellationToken ct);
}
