namespace Calrizo.Wallet.Sources;

/// <summary>
/// A source's answer: the answer text, what it cost, and the token counts that cost came from.
/// <see cref="Drew"/> records whether the wallet was charged for it.
/// </summary>
public sealed record TextAnswer(string Text, decimal Cost, int InputTokens, int OutputTokens,
    string? Detail = null, bool Drew = false);

/// <summary>
/// A source failed. When known, <see cref="Cost"/> is what the turn consumed before it failed;
/// <see cref="Drew"/> records whether the wallet actually charged for it.
/// </summary>
public sealed class TextSourceException : InvalidOperationException
{
    /// <summary>
    /// The defaults describe a call that reached the provider but got no response and was not
    /// charged. A caller passes all three flags explicitly to say otherwise.
    /// </summary>
    public TextSourceException(string message, decimal? cost = null, bool providerCalled = true,
        bool responseReceived = false, Exception? inner = null, bool drew = false,
        bool outOfTokens = false)
        : base(message, inner)
    {
        Cost = cost;
        ProviderCalled = providerCalled;
        ResponseReceived = responseReceived;
        Drew = drew;
        OutOfTokens = outOfTokens;
    }

    public bool Drew { get; }
    public bool OutOfTokens { get; }
    /// <summary>
    /// Null means the consumed cost is unknown, which is not the same as a known zero.
    /// </summary>
    public decimal? Cost { get; }
    public bool ProviderCalled { get; }
    public bool ResponseReceived { get; }
}
