namespace Calrizo.Wallet.Everywhere;

/// <summary>What one of the app's own model calls gave back.</summary>
public sealed record OwnResult(bool Ok, string Text, string? Error)
{
    public static OwnResult Success(string text) => new(true, text, null);

    /// <summary>
    /// A failure's Text is empty, never null.
    /// </summary>
    public static OwnResult Failure(string error) => new(false, "", error);
}
