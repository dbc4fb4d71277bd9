namespace Calrizo.Wallet.Engine;

/// <summary>
/// Display-agnostic view port. The engine calls these; a display implements them with real
/// dialogs; a headless test implements them with scripted answers.
/// </summary>
public interface IWalletUi
{
    /// <summary>Show a notice and return the visitor's answer.</summary>
    Task<NoticeAnswer> ShowNoticeAsync(NoticeModel model, CancellationToken ct);

    /// <summary>Ask once-per-(agent,client). Returns the visitor's consent answer.</summary>
    Task<ConsentAnswer> ShowConsentAsync(ConsentModel model, CancellationToken ct);

    /// <summary>Ask the paid-consent question.</summary>
    Task<PaidAnswer> AskPaidAsync(PaidModel model, CancellationToken ct);

    /// <summary>Show an informational panel (no answer).</summary>
    void ShowInfo(InfoModel model);

    /// <summary>
    /// Show the quiet "preparing…" notice and return a handle; Dispose removes it.
    /// A display with nothing useful to show returns null.
    /// </summary>
    IDisposable? ShowPreparing(PreparingModel model);

    /// <summary>Quiet browser-request annotation (single line; no answer).</summary>
    void QuietRequest(string origin);

    /// <summary>Open the settings dialog (optionally a specific page).</summary>
    void OpenSettings(string? page = null);

    /// <summary>
    /// Show the small "raise the cap" form and wait for the visitor's answer: the new cap,
    /// or null for "no change". By default nothing is shown and the answer is null.
    /// </summary>
    System.Threading.Tasks.Task<decimal?> AskRaiseAsync(RaiseModel model, CancellationToken ct)
        => System.Threading.Tasks.Task.FromResult<decimal?>(null);

    /// <summary>
    /// Show the small "my balance is too low" message and wait for the visitor's answer.
    /// By default nothing is shown and the answer is <see cref="GuardAnswer.Refuse"/>.
    /// </summary>
    System.Threading.Tasks.Task<GuardAnswer> AskGuardAsync(GuardPrompt model, CancellationToken ct)
        => System.Threading.Tasks.Task.FromResult(GuardAnswer.Refuse);
}
