namespace Calrizo.Wallet.Everywhere;

public sealed class KeyboardException(string message) : Exception(message);

/// <param name="Down">False when the key is released.</param>
public readonly record struct KeyEvent(int VirtualKey, bool Down, bool Injected);

public sealed record HotkeyProbeResult(bool Free, string? Detail = null);

public static class KeyboardExtensions
{
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;

    private static readonly HotkeyModifiers[] AllModifiers = [HotkeyModifiers.Ctrl, HotkeyModifiers.Alt, HotkeyModifiers.Shift, HotkeyModifiers.Win];

    /// <summary>
    /// Waits for the user to let go of the hotkey's modifiers, and releases
    /// whatever is still held once the wait is over.
    /// </summary>
    public static async Task WaitForModifiersReleasedAsync(this IKeyboard keyboard, TimeSpan wait, TimeSpan step, CancellationToken ct)
    {
        TimeSpan waited = TimeSpan.Zero;
        while (Pressed(keyboard).Count > 0 && waited < wait)
        {
            await Task.Delay(step, ct).ConfigureAwait(false);
            // Time is counted in steps, not measured, so the real wait can run past the limit by
            // however long each delay oversleeps.
            waited += step;
        }
        // The list is read again here, so only keys still down after the wait get a key-up.
        foreach (int code in Pressed(keyboard))
        {
            keyboard.KeyUp(code);
        }
    }

    /// <summary>
    /// Only the codes from HotkeyKeys.CodesOf other than the generic Shift, Ctrl and Alt codes are
    /// checked, and so only those are ever released.
    /// </summary>
    private static List<int> Pressed(IKeyboard keyboard)
        => AllModifiers.SelectMany(HotkeyKeys.CodesOf)
            .Where(code => code is not (VkShift or VkControl or VkMenu) && keyboard.IsDown(code))
            .ToList();
}
