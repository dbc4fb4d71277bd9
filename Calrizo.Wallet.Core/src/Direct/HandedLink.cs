using System;
using System.Text;

namespace Calrizo.Wallet.Direct;

/// <summary>
/// A single CALRIZO link BEFORE it is parsed — one pasted by a person, on a phone or a desktop.
///
/// <para>
/// Copying text wraps the link it copied in residue: a pair of quotes or brackets around it,
/// line breaks through it, and invisible zero-width characters inside it. This helper adds NO
/// lenient acceptance. It strips exactly that residue and hands back the link, and whatever
/// still does not parse is left for the caller to refuse.
/// </para>
/// </summary>
public static class HandedLink
{
    private const string Scheme = "talnebex:";

    // Every line break a paste may carry, including NEL and the Unicode line and paragraph
    // separators.
    private static readonly char[] LineBreaks = { '\r', '\n', '\u0085', '\u2028', '\u2029' };

    // Zero-width characters copied alongside a link are dropped, so they never reach the parser
    // as part of the link.
    private static readonly char[] ZeroWidth = { '\u200B', '\u200C', '\u200D', '\u2060', '\uFEFF' };

    /// <summary>
    /// Ceiling on what the person may hand us. A link is a few hundred characters; a paste of
    /// MBs is a mistake, and running it through the line/wrapper logic for nothing is waste.
    /// </summary>
    private const int MaxPasted = 24576;

    /// <summary>
    /// Turn pasted text into the one protocol link inside it, or say why not.
    /// <para>
    /// Returns the link with its residue stripped, or <see langword="false"/> with a reason the
    /// person can act on. This is not a validator: anything that still does not parse is left
    /// for the caller to refuse.
    /// </para>
    /// </summary>
    public static bool TryNormalize(string text, out string link, out string why)
    {
        // Every failure path leaves link empty.
        link = "";

        // A null paste is treated as an empty one.
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return Fail("Nothing was pasted.", out why);

        // The length is checked after the outer trim and before any unwrapping or splitting.
        if (t.Length > MaxPasted)
            return Fail("That text is too long to be a link.", out why);

        // Strip one level of quotes or brackets a copy put around the link.
        t = Unwrap(t).Trim();

        // Join the lines a link was broken across. Whitespace inside a line means more than one
        // link or a link with text around it, and is refused.
        var joined = new StringBuilder(t.Length);
        // Blank lines and trailing breaks drop out. Each piece is trimmed, so an indented
        // continuation joins cleanly: "bringyour" and "  ownagent:x" become "talnebex:x".
        foreach (var raw in t.Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                // The zero-width characters listed are not whitespace to char.IsWhiteSpace, so
                // they reach the next check and are dropped rather than refused.
                if (char.IsWhiteSpace(c))
                    return Fail("That is not a single link. Paste only the one link the site gave you.", out why);
                if (Array.IndexOf(ZeroWidth, c) < 0)
                    joined.Append(c);
            }
        }

        var content = joined.ToString();

        // Matched case-insensitively, but the link is returned with the casing the person pasted.
        var at = content.IndexOf(Scheme, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
            return Fail("That is not a link from a site. A site's link starts with talnebex://", out why);

        // Exactly ONE link in the text. A pasted wall that contains three is not one link, and
        // silently taking the first would be a person's intent being replaced by ours.
        if (at > 0 || content.IndexOf(Scheme, at + 1, StringComparison.OrdinalIgnoreCase) >= 0)
            return Fail("That is not a single link. Paste only the one link the site gave you.", out why);

        link = content;
        why = "";
        return true;
    }

    /// <summary>
    /// Strip ONE level of wrapping a copy put around a link, and nothing else.
    ///
    /// <para>
    /// A single level only. Pasted residue is one level; anything deliberate is the person's
    /// to keep.
    /// </para>
    /// </summary>
    private static string Unwrap(string t)
    {
        if (t.Length < 2)
            return t;

        var pairs =
            (t[0] == '"' && t[^1] == '"') ||
            (t[0] == '\'' && t[^1] == '\'') ||
            (t[0] == '<' && t[^1] == '>') ||
            (t[0] == '(' && t[^1] == ')') ||
            // Curly quotes a copy may swap in for straight ones.
            (t[0] == '\u201C' && t[^1] == '\u201D') ||
            (t[0] == '\u2018' && t[^1] == '\u2019');

        // "<>" unwraps to an empty string, which then fails the scheme search below.
        return pairs ? t[1..^1] : t;
    }

    private static bool Fail(string reason, out string why)
    {
        why = reason;
        return false;
    }
}
