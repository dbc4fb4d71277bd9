using System.Text.RegularExpressions;

namespace Calrizo.Wallet.Core;

/// <summary>
/// Pre-compiled regex patterns for Gemma-style tool calls parsing.
/// Compiled at build time using .NET source generation.
/// </summary>
internal static partial class GemmaToolCallPatterns
{
    /// <summary>
    /// Matches control tokens that delimit tool call syntax:
    /// &lt;tool_call|&gt;, &lt;channel|&gt;, &lt;|tool_call&gt;, &lt;|channel&gt;, &lt;|"&gt;
    /// </summary>
    [GeneratedRegex(@"""<(\|tool_call|tool_call|channel|\|channel|\|"")(\||tool_call|channel|""\|>)>""", RegexOptions.Compiled | RegexOptions.IgnoreCase)]
    public static partial Regex ToolCallMarkers { get; }

    /// <summary>
    /// Matches quantization suffixes in model IDs: -q4, -q8-0, -q4-k-m, -iq2-xs, -f16, -bf16, -fp8, -int4, -int8, etc.
    /// </summary>
    [GeneratedRegex(@"-(q\d(-\d|-k(-[msl])?)?|iq\d(-[a-z]+)?|f16|bf16|f32|fp16|fp8|int[48])$")]
    public static partial Regex QuantizationSuffixesRegex { get; }

    /// <summary>
    /// Matches a parameter size label like "0.1b", "1.5m", "30.5b".
    /// </summary>
    [GeneratedRegex(@"^\d+(\.\d+)?[bm]$", RegexOptions.IgnoreCase)]
    public static partial Regex ParameterSizeRegex { get; }

    /// <summary>
    /// Matches thinking tags: &lt;think&gt;...&lt;/think&gt; or unclosed &lt;think&gt; with trailing content.
    /// </summary>
    [GeneratedRegex(@"<think>[\s\S]*?</think>|<think>[\s\S]*$", RegexOptions.IgnoreCase)]
    public static partial Regex ThinkTagRegex { get; }

    /// <summary>
    /// Matches thinking tags: &lt;reasoning&gt;...&lt;/reasoning&gt; or unclosed &lt;reasoning&gt; with trailing content.
    /// </summary>
    [GeneratedRegex(@"<reasoning>[\s\S]*?</reasoning>|<reasoning>[\s\S]*$", RegexOptions.IgnoreCase)]
    public static partial Regex ReasoningTagRegex { get; }

    /// <summary>
    /// Matches a channel-marked reasoning section: &lt;|channel|&gt;thought|analysis|reasoning up to a final or answer channel, or the end of the text.
    /// </summary>
    [GeneratedRegex(@"<\|channel\|>(?:thought|analysis|reasoning)(?:<\|message\|>)?[\s\S]*?(?=<\|channel\|>(?:final|answer)(?:<\|message\|>)?|$)", RegexOptions.IgnoreCase)]
    public static partial Regex ThinkingChannelRegex { get; }
}
