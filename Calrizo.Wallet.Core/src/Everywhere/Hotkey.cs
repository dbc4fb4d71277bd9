namespace Calrizo.Wallet.Everywhere;

/// <summary>
/// What a shortcut is made of: any of the four modifiers and one key.
///
/// Which key is a virtual-key code. Windows' own codes (an F1 is 0x70, a Space
/// is 0x20, a letter is its capital letter's code) rather than scan codes,
/// because code is where a key reads the same regardless of the keyboard
/// layout: the same shortcut on a French or a Russian keyboard wants the same
/// number.
/// </summary>
public readonly record struct Hotkey(HotkeyModifiers Modifiers, int VirtualKey)
{
    public override string ToString()
    {
        // At most four modifiers and one key.
        var parts = new List<string>(5);
        // Modifiers are always written in this order, whatever order they were typed in:
        // "Shift+Ctrl+A" comes back as "Ctrl+Shift+A".
        if (Modifiers.HasFlag(HotkeyModifiers.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        parts.Add(HotkeyKeys.NameOf(VirtualKey));
        return string.Join('+', parts);
    }

    /// <summary>Reads a shortcut written like Ctrl+Alt+Space.</summary>
    /// <returns>Whether the text is a shortcut; if not, the error says why.</returns>
    public static bool TryParse(string text, out Hotkey hotkey, out string error)
    {
        hotkey = default;
        error = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "The hotkey is empty. Write it like Ctrl+Alt+Space.";
            return false;
        }

        var modifiers = HotkeyModifiers.None;
        int? key = null;

        // Spaces around parts are trimmed, so "Ctrl + A" reads. "Ctrl++A" or a trailing plus
        // leaves an empty part and fails.
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries))
        {
            if (part.Length == 0)
            {
                error = "\"" + text.Trim() + "\" has an empty part between plus signs. Write it like Ctrl+Alt+Space.";
                return false;
            }

            // Modifier names are tried first, so a modifier is never taken as the key.
            if (HotkeyKeys.ModifierOf(part) is { } modifier)
            {
                if (modifiers.HasFlag(modifier))
                {
                    error = "\"" + part + "\" is there twice.";
                    return false;
                }

                modifiers |= modifier;
                continue;
            }

            // A second key is refused before it is looked up, so "A+Foo" reports two keys, not an
            // unknown one.
            if (key.HasValue)
            {
                error = "A hotkey has one key besides Ctrl, Alt, Shift and Win; \"" + text.Trim() + "\" has two.";
                return false;
            }

            if (HotkeyKeys.CodeOf(part) is { } code)
            {
                key = code;
            }
            else
            {
                error = "\"" + part + "\" is not a key the wallet knows. Use a letter, a digit, F1 to F24, Space, or a named key such as Home or PageUp.";
                return false;
            }
        }

        // The key may stand anywhere among the modifiers; "A+Ctrl" is accepted.
        if (key is not { } virtualKey)
        {
            error = "The hotkey has only modifier keys. Add a letter, a digit or another key.";
            return false;
        }

        hotkey = new Hotkey(modifiers, virtualKey);
        return true;
    }
}
