namespace Calrizo.Wallet.Providers;

using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

/// <summary>Reads a streaming SSE chat-completion: returns final text and reasoning, forwards visible text deltas to <paramref name="onText"/>.</summary>
internal static class ChatStream
{
    public const int MaxChars = 4_194_304;

    public static async Task<StreamResult> ReadAsync(HttpResponseMessage response, Action<string>? onText, CancellationToken ct)
    {
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // BOM detection is off, so the stream is always decoded as UTF-8.
        using var reader = new StreamReader(input, Encoding.UTF8, false, 8192);
        var text = new StringBuilder();
        var reasoning = new StringBuilder();
        var think = new ThinkFilter();
        JsonNode? usage = null;
        string? finish = null;
        long total = 0;

        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Counts characters without line terminators across every line, including comments and
            // non-data lines.
            total += line.Length;
            if (total > MaxChars) throw new HttpRequestException("the answer is longer than the wallet takes");
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue; // skips comments (": OPENROUTER PROCESSING") and blank lines
            // Trim allows both "data:x" and "data: x".
            var data = line[5..].Trim();
            if (data.Length == 0) continue;
            // Stops reading at [DONE] even if more lines follow.
            if (data == "[DONE]") break;

            JsonNode? chunk;
            try
            {
                chunk = JsonNode.Parse(data);
            }
            catch (JsonException)
            {
                // a single malformed event never loses the answer being collected
                continue;
            }

            // A service error aborts the whole read, unlike a malformed event, which is skipped.
            if (chunk?["error"] is not null) throw new HttpRequestException("the service reported an error while answering");
            if (chunk?["usage"] is JsonObject u) usage = u; // often arrives alone, last, after an empty choices
            var choice = ChatCompletions.First(chunk);
            // The last non-null finish_reason seen wins.
            if (ChatCompletions.Str(choice?["finish_reason"]) is { } reason) finish = reason;
            var delta = choice?["delta"];

            if ((ChatCompletions.Str(delta?["reasoning_content"]) ?? ChatCompletions.Str(delta?["reasoning"])) is { Length: > 0 } r)
                reasoning.Append(r);

            if (ChatCompletions.Str(delta?["content"]) is { Length: > 0 } piece)
            {
                // Text keeps the raw piece, think tags included. Only onText receives the filtered
                // output.
                text.Append(piece);
                var visible = think.Push(piece); // strips a <think> block that may start in this piece or split across it
                if (visible.Length > 0) onText?.Invoke(visible);
            }
        }

        // Text the filter still holds is forwarded once the stream ends or [DONE] is seen.
        var tail = think.Flush();
        if (tail.Length > 0) onText?.Invoke(tail);
        return new StreamResult(text.ToString(), reasoning.ToString(), usage, finish);
    }
}

internal sealed record StreamResult(string Text, string Reasoning, JsonNode? Usage, string? Finish);
