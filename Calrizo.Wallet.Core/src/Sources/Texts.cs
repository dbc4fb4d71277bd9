using System.Text;
using System.Text.RegularExpressions;

namespace Calrizo.Wallet.Sources;

/// <summary>The wording rules every text source shares: what of a model's reply is the answer, and
/// how a closed list of choices is asked for and read back.</summary>
public static class Texts
{
    /// <summary>A reasoning block, closed or cut off at the end of the text.</summary>
    private static readonly Regex Think = new("<think>.*?(</think>|$)",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The answer without the model's reasoning: every <c>&lt;think&gt;</c> block is removed, and
    /// where a closing tag stands alone (the template opened the block), everything up to it goes
    /// too. Trimmed.
    /// </summary>
    public static string CleanAnswer(string? text)
    {
        var answer = Think.Replace(text ?? "", "");
        var close = answer.LastIndexOf("</think>", StringComparison.OrdinalIgnoreCase);
        return (close < 0 ? answer : answer[(close + "</think>".Length)..]).Trim();
    }

    /// <summary>The instruction that asks for one of the choices where no schema can.</summary>
    public static string ChoicesInstruction(IReadOnlyList<string> choices) =>
        "Answer with exactly one of these and nothing else: "
        + string.Join(", ", choices.Select(c => "\"" + c + "\"")) + ".";

    /// <summary>
    /// The choice a reply names: the whole reply (quotes and end punctuation aside) compared
    /// without case, else the one choice the reply names as a whole word. Null when it names none
    /// or more than one.
    /// </summary>
    public static string? MatchChoice(string text, IReadOnlyList<string> choices)
    {
        var said = CleanAnswer(text).Trim('"', '\'', '`', '*', '.', '!', ' ', '\n', '\r', '\t');
        var exact = choices.FirstOrDefault(c => string.Equals(c.Trim(), said, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        var named = choices.Where(c => c.Trim().Length > 0 && Regex.IsMatch(said,
            @"(?<![\p{L}\p{N}])" + Regex.Escape(c.Trim()) + @"(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToList();
        return named.Count == 1 ? named[0] : null;
    }
}

/// <summary>
/// Hides <c>&lt;think&gt;</c> blocks from text that arrives a piece at a time. A tag may be split
/// across pieces, so a tail that could still become one is held back until the next piece.
/// </summary>
public sealed class ThinkFilter
{
    private const string Open = "<think>";
    private const string Close = "</think>";
    private string _pending = "";
    private bool _inside;

    /// <summary>Takes the next piece and returns what of it may be shown now.</summary>
    public string Push(string piece)
    {
        var text = _pending + piece;
        var shown = new StringBuilder();
        var at = 0;
        while (true)
        {
            var tag = _inside ? Close : Open;
            var found = text.IndexOf(tag, at, StringComparison.OrdinalIgnoreCase);
            if (found < 0) break;
            if (!_inside) shown.Append(text, at, found - at);
            at = found + tag.Length;
            _inside = !_inside;
        }

        var held = Partial(text, at, _inside ? Close : Open);
        if (!_inside) shown.Append(text, at, text.Length - at - held);
        _pending = text[(text.Length - held)..];
        return shown.ToString();
    }

    /// <summary>What was held back at the end: shown unless it is inside an open block.</summary>
    public string Flush()
    {
        var rest = _inside ? "" : _pending;
        _pending = "";
        _inside = false;
        return rest;
    }

    /// <summary>How many characters at the end of the text (from <paramref name="from"/>) are the
    /// start of the tag.</summary>
    private static int Partial(string text, int from, string tag)
    {
        for (var n = Math.Min(tag.Length - 1, text.Length - from); n > 0; n--)
        {
            if (string.Compare(text, text.Length - n, tag, 0, n, StringComparison.OrdinalIgnoreCase) == 0) return n;
        }
        return 0;
    }
}
