using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// Text keeps the content exactly as it arrived, before ThinkFilter, so it can differ from what
/// onText was given; Reasoning collects only the separate reasoning fields.
/// </summary>
internal sealed record StreamResult(string Text, string Reasoning, JsonNode? Usage, string? Finish, bool Drew = false);

/// An answer that arrives a word at a time instead of all at once. The body comes
/// down as server-sent events - a line of JSON after `data:` each, the last a bare
/// `[DONE]` - and the words are in the `content` field of the `delta` each event
/// carries. The optional top-level `usage` object is what the wallet keeps.
///
/// Something the model drew comes down a different field - `delta.images` - and
/// only the fact that it came is noted on the answer this returns, since a drawing
/// leaves no words to stream.
internal static class ChatStream
{
    /// How long to wait between bytes before deciding the service has gone quiet. A
    /// 30B model on a modest GPU can take the better part of a minute over the stretch
    /// where it is reasoning but has written nothing yet, so this is generous; tests
    /// shorten it.
    public static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(90);

    /// How long a stream that has already said 'stop' or 'length' is given to finish
    /// sending its last newline before giving up on what has arrived. A genuinely
    /// healthy server sends that trailing byte in milliseconds; a hung one would
    /// otherwise burn the whole IdleTimeout here - ninety seconds after an answer that was done.
    public static TimeSpan FinishGrace { get; set; } = TimeSpan.FromSeconds(2);

    /// The largest answer the wallet will keep, however long the service keeps talking.
    /// A model on a loop can stream tokens forever, and `using` only lets go of the
    /// network when something gives up - so a loop that never ends would simply fill
    /// memory. Several times longer than any real reply.
    public const int MaxChars = 4096 * 1024;

    /// <summary>
    /// Throws HttpRequestException for a service error, an answer over MaxChars, or a stall or end
    /// after some text but before a finish reason. Cancellation by the caller surfaces as
    /// OperationCanceledException.
    /// </summary>
    public static async Task<StreamResult> ReadAsync(
        HttpResponseMessage response, Action<string>? onText, CancellationToken ct)
    {
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var lines = new StreamReader(body, Encoding.UTF8, false, 8192);
        var text = new StringBuilder();
        var reasoning = new StringBuilder();
        var think = new ThinkFilter();
        JsonNode? usage = null;
        string? finish = null;
        var drew = false;
        var total = 0L;
        // Linked, so cancelling ct also ends a pending read; each CancelAfter below restarts the
        // timer rather than adding to it.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);

        while (true)
        {
            // The watchdog is rearmed for every line read, not set once around the whole
            // response: an answer may take minutes to write while reasoning, and what
            // matters is that bytes keep arriving rather than that the reply is quick.
            // Once the stream has said 'stop' or 'length' it should be finishing, so the
            // allowance is held to a few seconds - otherwise a hung server would leave
            // the request open for the whole idle timeout after an answer that had
            // already been delivered.
            deadline.CancelAfter(finish is "stop" or "length" ? FinishGrace : IdleTimeout);

            string? line;
            // The filter lets only the watchdog's own cancellation be caught here; the caller's
            // goes on up.
            try { line = await lines.ReadLineAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Nothing flowed within the allowance. If the answer had already
                // been spoken there is nothing missing worth an error; stopping at an
                // answer not yet given is the same as any other provider failure.
                if (finish is null && text.Length > 0)
                    throw new HttpRequestException(
                        "the service went quiet before it finished answering");
                // Silence before any content arrives returns an empty result rather than an error.
                break;
            }
            if (line is null)
            {
                // Ending without having said 'stop' or 'length' is a cut answer. An
                // end arriving after 'stop' is what the server should do.
                if (finish is null && text.Length > 0)
                    throw new HttpRequestException(
                        "the service ended the answer before it finished");
                break;
            }

            // Counts every line, including comments and ignored ones, without newlines. The limit
            // is 4096 * 1024 = 4,194,304 characters.
            total += line.Length;
            if (total > MaxChars) throw new HttpRequestException(
                "the answer is longer than the wallet takes");

            // Server-sent events comment lines (": keep-alive") carry nothing. Only
            // `data:` lines do, and within them the JSON is the whole answer.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // "data:" is five characters; Trim drops the optional space, so "data: {…}" gives
            // "{…}".
            var payload = line[5..].Trim();
            if (payload.Length == 0) continue;
            if (payload == "[DONE]") break;

            JsonNode? node;
            // A chunk that will not parse is skipped rather than ending the stream.
            try { node = JsonNode.Parse(payload); }
            catch (System.Text.Json.JsonException) { continue; }
            if (node?["error"] is not null)
                throw new HttpRequestException("the service reported an error while answering");

            // A later usage object replaces an earlier one.
            if (node?["usage"] is JsonObject u) usage = u;
            var choice = ChatCompletions.First(node);
            var fin = ChatCompletions.Str(choice?["finish_reason"]);
            // Only a non-null reason is kept, so later chunks without one do not clear it and
            // FinishGrace stays in force.
            if (fin is not null) finish = fin;

            var delta = choice?["delta"];
            if (delta?["images"] is System.Text.Json.Nodes.JsonArray imgs && imgs.Count > 0)
                drew = true;
            // When both fields are present, reasoning_content wins.
            var reason = ChatCompletions.Str(delta?["reasoning_content"])
                      ?? ChatCompletions.Str(delta?["reasoning"]);
            if (reason is { Length: > 0 }) reasoning.Append(reason);

            var fragment = ChatCompletions.Content(delta?["content"]);
            if (fragment is not { Length: > 0 }) continue;
            text.Append(fragment);
            var shown = think.Push(fragment);
            if (shown.Length > 0) onText?.Invoke(shown);
        }

        // Reached after every break, including [DONE] and a quiet stop after the finish.
        var rest = think.Flush();
        if (rest.Length > 0) onText?.Invoke(rest);
        return new StreamResult(text.ToString(), reasoning.ToString(), usage, finish, drew);
    }
}
