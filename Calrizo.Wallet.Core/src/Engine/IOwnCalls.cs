using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Everywhere;

/// <summary>The wallet's own model calls, for dictation and the check of selected text.</summary>
public interface IOwnCalls
{
    /// <summary>The samples (16 kHz mono) as text, through the wallet's speech route.</summary>
    Task<OwnResult> TranscribeAsync(float[] samples, string? language, CancellationToken ct);

    /// <summary>The answer to the chat, through the wallet's text route.</summary>
    Task<OwnResult> GenerateAsync(IReadOnlyList<ChatMessage> messages, CancellationToken ct);
}
