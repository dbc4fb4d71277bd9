namespace Calrizo.Wallet.Everywhere;

/// <summary>Reading the text selected in another program touches the clipboard, which is system-wide and shared.</summary>
public sealed class SelectionException(string message) : Exception(message);

/// <summary>How long each step waits on the program the text is read from.</summary>
public sealed record SelectionOptions
{
    /// <summary>How long to wait for the user to let go of the hotkey's modifiers.</summary>
    public TimeSpan ModifierWait { get; init; } = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// With the defaults the modifiers are checked at most 1200 / 15 = 80 times.
    /// </summary>
    public TimeSpan ModifierStep { get; init; } = TimeSpan.FromMilliseconds(15);
    public TimeSpan CopyWait { get; init; } = TimeSpan.FromMilliseconds(1000);
    public TimeSpan CopyStep { get; init; } = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// How long to let the program finish putting the text on the clipboard
    /// before reading it: some report the copy done before the text is there,
    /// and reading then would hand back the clipboard's older contents.
    /// </summary>
    public TimeSpan CopySettle { get; init; } = TimeSpan.FromMilliseconds(40);
}

public sealed class SelectionReader : ISelectionReader
{
    private const int VkC = 0x43;

    private readonly IClipboard _clipboard;
    private readonly IKeyboard _keyboard;
    private readonly SelectionOptions _options;

    public SelectionReader(IClipboard clipboard, IKeyboard keyboard, SelectionOptions? options = null)
    {
        _clipboard = clipboard;
        _keyboard = keyboard;
        // Without options the defaults above apply.
        _options = options ?? new SelectionOptions();
    }

    /// <summary>
    /// Copies the selection from whatever program is in front and gives back the text, and whatever the clipboard held before
    /// is put back as it was.
    /// </summary>
    public async Task<string?> ReadAsync(TargetWindow? target, CancellationToken ct)
    {
        // Copying from a terminal would stop the program running in it: there Ctrl+C is the stop, so it is never
        // stroked there.
        if (target?.IsTerminal is true)
        {
            // Thrown before any key is sent or the clipboard is touched.
            throw new SelectionException("The check does not copy from a terminal: Ctrl+C there would stop the program running in it. Copy the text yourself and use it in another window.");
        }

        // The hotkey's own keys first: a stroke made while Ctrl or Alt or Shift
        // is still down is some other shortcut.
        await _keyboard.WaitForModifiersReleasedAsync(_options.ModifierWait, _options.ModifierStep, ct).ConfigureAwait(false);

        ClipboardSnapshot saved;
        long before;
        try
        {
            // The save must succeed before Ctrl+C is sent, or nothing could be put back.
            saved = _clipboard.Save();
            before = _clipboard.SequenceNumber;
        }
        catch (ClipboardException e)
        {
            throw new SelectionException("The clipboard is busy (" + e.Message + "). Try again in a moment.");
        }

        // The try begins only after saving worked, so the finally always has a snapshot to
        // restore, on every return, cancellation or error.
        try
        {
            // Ctrl+C.
            _keyboard.Chord(HotkeyModifiers.Ctrl, VkC);
            TimeSpan waited = TimeSpan.Zero;
            // A changed sequence number is the only sign the copy landed. With the defaults that
            // is at most 1000 / 20 = 50 checks.
            while (_clipboard.SequenceNumber == before && waited < _options.CopyWait)
            {
                await Task.Delay(_options.CopyStep, ct).ConfigureAwait(false);
                waited += _options.CopyStep;
            }
            if (_clipboard.SequenceNumber == before)
            {
                return null; // Nothing was copied: the program took Ctrl+C some other way, or nothing is selected.
            }
            await Task.Delay(_options.CopySettle, ct).ConfigureAwait(false);
            try
            {
                string text = _clipboard.GetText();
                // A copy of only whitespace counts as nothing selected.
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }

                return text;
            }
            catch (ClipboardException)
            {
                return null; // A non-text copy: an image, files.
            }
        }
        catch (KeyboardException e)
        {
            // Keyboard failures reach the caller as selection failures, and the clipboard is still
            // restored first.
            throw new SelectionException(e.Message);
        }
        finally
        {
            try
            {
                _clipboard.Restore(saved);
            }
            catch (ClipboardException)
            {
                // The earlier contents could not be put back: there is nothing better to do.
            }
        }
    }
}
