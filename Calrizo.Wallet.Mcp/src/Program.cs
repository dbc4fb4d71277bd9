/*
 * Runs an MCP server that reads line-delimited JSON-RPC 2.0 messages from standard input, answers
 * on standard output, and passes tool calls on to a wallet over an agent pipe. Main runs the
 * server until input ends. RunAsync turns each line into a request, handles cancellation
 * notifications inline, and starts every other request as a concurrent ProcessAsync task tracked
 * in _pending and, when it has an id, in _requests. HandleAsync dispatches by method, and
 * tools/call goes to ToolCallAsync, which shares one wallet connection started by
 * StartConnectionAttempt. Every response goes through WriteAsync, and shared state is disposed
 * only after all pending requests finish.
 */
using System.Text.Json.Nodes;
using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Mcp;

internal static class Program
{
    /// <summary>
    /// Returns 0 once input ends and all pending requests have finished; an exception from RunAsync
    /// is not caught here.
    /// </summary>
    public static async Task<int> Main()
    {
        var server = new StdioMcpServer();
        await server.RunAsync().ConfigureAwait(false);
        return 0;
    }
}

/// <param name="PipeName">The wallet's agent pipe; WalletPaths.McpPipeName() unless given.</param>
internal sealed record McpConnectionOptions(
    TimeSpan ConnectTimeout,
    TimeSpan HelloTimeout,
    TimeSpan ToolConnectionTimeout,
    TimeSpan CallTimeout,
    string? PipeName = null)
{
    /// <summary>
    /// ToolConnectionTimeout bounds how long ToolCallAsync waits for a connection before it answers
    /// with a waiting message; the attempt itself keeps running. The whole options object is also
    /// passed to AgentPipeClient.ConnectAsync.
    /// </summary>
    public static McpConnectionOptions Default { get; } = new(
        ConnectTimeout: TimeSpan.FromSeconds(10),
        HelloTimeout: TimeSpan.FromMinutes(5),
        ToolConnectionTimeout: TimeSpan.FromMinutes(4),
        CallTimeout: TimeSpan.FromSeconds(120));
}

internal sealed class StdioMcpServer
{
    private readonly TextReader _input;
    private readonly TextWriter _output;
    private AgentPipeClient? _wallet;
    private readonly McpConnectionOptions _connectionOptions;
    /// <summary>
    /// The latest connection attempt. Callers share it while it runs, and a completed refusal is
    /// kept and handed back so later calls do not retry.
    /// </summary>
    private Task<ConnectionAttempt>? _connectionAttempt;
    private string _clientName = "MCP client";
    /// <summary>
    /// Cancelled only after input ends and pending requests finish. Every request token is linked
    /// to it, and connection attempts run under it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Keyed by the JSON text of a request id, so the id 1 and the id "1" get different entries.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource> _requests = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a concurrent set of running request tasks; the byte value is ignored.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Task, byte> _pending = new();
    /// <summary>
    /// Lets only one ConnectWalletAttemptAsync read and replace _wallet at a time; the lock object
    /// below guards _connectionAttempt.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly object _connectionTaskGate = new();

    /// <summary>
    /// If no reader or writer is supplied, the console streams are used.
    /// </summary>
    public StdioMcpServer(TextReader? input = null, TextWriter? output = null, McpConnectionOptions? connectionOptions = null)
    {
        _input = input ?? Console.In;
        _output = output ?? Console.Out;
        _connectionOptions = connectionOptions ?? McpConnectionOptions.Default;
    }

    public async Task RunAsync()
    {
        // ReadLineAsync returns null at end of input, which ends the loop and begins shutdown.
        while (await _input.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            JsonNode? message;
            try { message = JsonNode.Parse(line); }
            catch (System.Text.Json.JsonException)
            {
                await WriteAsync(Error(null, -32700, "The MCP request was not valid JSON.")).ConfigureAwait(false);
                continue;
            }
            // A JSON array is rejected as a batch before the object check, so it gets the more
            // specific message.
            if (message is JsonArray)
            {
                await WriteAsync(Error(null, -32600, "Batch messages are not supported; send one JSON object per line.")).ConfigureAwait(false);
                continue;
            }
            if (message is not JsonObject request)
            {
                await WriteAsync(Error(null, -32600, "The MCP request must be a JSON object.")).ConfigureAwait(false);
                continue;
            }
            // Cancellation notifications are applied at once rather than queued, so they reach a
            // request that is still running. They never get a response.
            if (IsCancellation(request))
            {
                CancelRequest(request);
                continue;
            }
            var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // A request with "id": null still gets the key "null", while one with no id at all
            // gets no key and cannot be cancelled. If an id is reused, the newer request replaces
            // the older one in the map.
            var requestKey = request.ContainsKey("id") ? RequestKey(request["id"]) : null;
            if (requestKey is not null)
                _requests[requestKey] = requestCancellation;
            // Not awaited, so the next line is read while this request runs. Responses may
            // therefore come back in a different order from the requests.
            var pending = ProcessAsync(request, requestCancellation, requestKey);
            _pending.TryAdd(pending, 0);
            _ = pending.ContinueWith(completed => _pending.TryRemove(completed, out _), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        // Repeats until the removal continuations have emptied the set. No new tasks can be added
        // because the read loop has ended.
        while (_pending.Count > 0)
        {
            // ProcessAsync catches most failures itself, but a failed write inside its catch
            // blocks can still escape to here.
            try { await Task.WhenAll(_pending.Keys).ConfigureAwait(false); } catch { /* per-request work reports its own transport failure */ }
        }
        // Stops any connection attempt still in progress, then waits at most two seconds for it; a
        // timeout or failure is ignored.
        _stop.Cancel();
        var attempt = _connectionAttempt;
        if (attempt is not null)
            try { await attempt.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { /* shutting down */ }
        _wallet?.Dispose();
        _writeGate.Dispose();
        _connectGate.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// Sends a response only when the request carries an id. A cancelled request gets a
    /// cancellation error and any other failure gets a generic internal error. OutOfMemoryException
    /// is let through.
    /// </summary>
    private async Task ProcessAsync(JsonObject request, CancellationTokenSource requestCancellation, string? requestKey)
    {
        try
        {
            var response = await HandleAsync(request, requestCancellation.Token).ConfigureAwait(false);
            if (request.ContainsKey("id") && response is not null)
                await WriteAsync(response).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (requestCancellation.IsCancellationRequested)
        {
            if (request.ContainsKey("id"))
                await WriteAsync(Error(request["id"], -32800, "The MCP request was cancelled.")).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (request.ContainsKey("id"))
                await WriteAsync(Error(request["id"], -32603, "The bridge could not handle this request. Try the tool again.")).ConfigureAwait(false);
        }
        finally
        {
            if (requestKey is not null)
                _requests.TryRemove(new System.Collections.Generic.KeyValuePair<string, CancellationTokenSource>(requestKey, requestCancellation));
            requestCancellation.Dispose();
        }
    }

    /// <summary>
    /// Checks run in order: jsonrpc must be the string "2.0", then params must be an object or be
    /// absent or null, then notifications are dropped, and finally method must be present.
    /// </summary>
    private async Task<JsonObject?> HandleAsync(JsonObject request, CancellationToken ct)
    {
        if (request["jsonrpc"] is not JsonValue versionNode || !versionNode.TryGetValue<string>(out var version) || version != "2.0")
            return request.ContainsKey("id") ? Error(request["id"], -32600, "The MCP request must use JSON-RPC 2.0.") : null;
        var method = String(request, "method");
        // The id is copied because a JsonNode can have only one parent.
        var id = request["id"]?.DeepClone();
        if (request.TryGetPropertyValue("params", out var paramsNode) && paramsNode is not null && paramsNode is not JsonObject)
            return request.ContainsKey("id") ? Error(id, -32602, "The MCP request parameters must be a JSON object.") : null;
        var parameters = request["params"] as JsonObject ?? new JsonObject();
        // Both notifications are ignored here. Cancellation is already handled by RunAsync before
        // requests are queued.
        if (method is "notifications/initialized" or "notifications/cancelled")
            return null;
        if (method is null)
            return request.ContainsKey("id") ? Error(id, -32600, "The MCP request needs a method.") : null;
        switch (method)
        {
            case "initialize":
                // The client name is stored before the connection starts so that ConnectAsync uses
                // it. The attempt runs in the background, and initialize returns without waiting
                // for it.
                _clientName = String(parameters["clientInfo"] as JsonObject, "name") ?? "MCP client";
                ObserveConnection(StartConnectionAttempt());
                return Result(id, new JsonObject
                {
                    ["protocolVersion"] = "2025-06-18",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                    ["serverInfo"] = new JsonObject { ["name"] = "calrizo-wallet", ["version"] = "0.1.0" },
                    ["instructions"] = "This bridge manages the visitor's running CALRIZO wallet. Start with the help tool; the bridge never starts the wallet or returns API keys."
                });
            case "ping":
                return Result(id, new JsonObject());
            case "tools/list":
                return Result(id, new JsonObject { ["tools"] = ToolCatalog.All() });
            case "tools/call":
                return await ToolCallAsync(id, parameters, ct).ConfigureAwait(false);
            case "shutdown":
                // Shutdown only gets a null result; the server keeps reading until input ends.
                return Result(id, JsonValue.Create((string?)null));
            default:
                return request.ContainsKey("id") ? Error(id, -32601, $"The MCP method '{method}' is not supported.") : null;
        }
    }

    private static bool IsCancellation(JsonObject request)
        => String(request, "method") == "notifications/cancelled";

    /// <summary>
    /// A notification with no params object or no requestId is ignored, and an id that no running
    /// request uses does nothing.
    /// </summary>
    private void CancelRequest(JsonObject request)
    {
        if (request["params"] is not JsonObject parameters || parameters["requestId"] is not { } id)
            return;
        _requests.TryGetValue(RequestKey(id), out var cancellation);
        // The request may finish and dispose its source between the lookup and the cancel.
        try { cancellation?.Cancel(); }
        catch (ObjectDisposedException) { /* the request has already finished */ }
    }

    /// <summary>
    /// The id 7 gives "7", the id "7" gives "\"7\"", and a missing or null id gives "null".
    /// </summary>
    private static string RequestKey(JsonNode? id)
        => id?.ToJsonString() ?? "null";

    /// <summary>
    /// Malformed calls come back as JSON-RPC errors. Problems with the tool or the wallet come back
    /// as tool results with isError set.
    /// </summary>
    private async Task<JsonObject> ToolCallAsync(JsonNode? id, JsonObject parameters, CancellationToken ct)
    {
        var name = String(parameters, "name");
        if (name is null)
            return Error(id, -32602, "tools/call needs a tool name.");
        if (parameters.TryGetPropertyValue("arguments", out var argsNode) && argsNode is not null && argsNode is not JsonObject)
            return Error(id, -32602, "tools/call arguments must be a JSON object.");
        var arguments = parameters["arguments"] as JsonObject ?? new JsonObject();
        JsonObject result;
        // An unknown tool name is reported as a tool error that points the client to tools/list.
        if (!ToolCatalog.Contains(name))
            result = AgentPipeProtocol.Error($"Unknown wallet tool '{name}'. Call tools/list and choose one of the listed tools.");
        else if (_wallet is null && name == "help")
        {
            // Startup notifies editors about tools before the wallet is necessarily
            // running. Orientation should still work while I/O waits for the wallet.
            var topic = arguments["topic"]?.GetValue<string>();
            try
            {
                result = new JsonObject
                {
                    ["ok"] = true,
                    ["message"] = topic is null ? Calrizo.Wallet.Help.HelpCatalog.OverviewForAgent() : Calrizo.Wallet.Help.HelpCatalog.Get(topic)
                };
            }
            catch (KeyNotFoundException error)
            {
                result = AgentPipeProtocol.Error(error.Message);
            }
        }
        else
        {
            var wallet = _wallet;
            // A missing or disconnected client triggers a new attempt, or joins one already
            // running.
            if (wallet is null || wallet.IsDisconnected)
            {
                ConnectionAttempt attempt;
                try
                {
                    // When the wait times out, the attempt keeps running and a later call joins
                    // it. The reply sets ok to true, so the client does not treat it as an error.
                    attempt = await StartConnectionAttempt().WaitAsync(_connectionOptions.ToolConnectionTimeout, ct).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    return ToolResponse(id, new JsonObject
                    {
                        ["ok"] = true,
                        ["message"] = "Waiting for the visitor to answer the wallet's question. Try again after they have."
                    });
                }
                if (attempt.Refusal is { } refusalReason)
                    return ToolResponse(id, AgentPipeProtocol.Error($"The wallet refused this bridge: {refusalReason}"));
                wallet = attempt.Client;
            }
            // An attempt that finished with neither a client nor a refusal is reported as the
            // wallet not running.
            if (wallet is null)
            {
                result = AgentPipeProtocol.Error("The wallet is not running. Open CALRIZO Agent wallet and try again; this bridge will not start it.");
            }
            else
            {
                var outcome = await wallet.CallDetailedAsync(name, arguments, ct).ConfigureAwait(false);
                // The call is retried only once, after reconnecting, when the pipe closed and the
                // request was not cancelled. The second outcome is returned whatever it is.
                if (outcome.Failure == PipeCallFailure.Closed && !ct.IsCancellationRequested)
                {
                    // Goes to standard error so that standard output carries only protocol
                    // messages.
                    Console.Error.WriteLine(outcome.Response["error"]?.GetValue<string>() ?? "The wallet connection ended; reconnecting.");
                    ConnectionAttempt attempt;
                    try
                    {
                        attempt = await StartConnectionAttempt().WaitAsync(_connectionOptions.ToolConnectionTimeout, ct).ConfigureAwait(false);
                    }
                    catch (TimeoutException)
                    {
                        return ToolResponse(id, new JsonObject
                        {
                            ["ok"] = true,
                            ["message"] = "Waiting for the visitor to answer the wallet's question. Try again after they have."
                        });
                    }
                    if (attempt.Refusal is { } refusalReason)
                        return ToolResponse(id, AgentPipeProtocol.Error($"The wallet refused this bridge: {refusalReason}"));
                    wallet = attempt.Client;
                    if (wallet is null)
                        result = AgentPipeProtocol.Error("The wallet is not running. Open CALRIZO Agent wallet and try again; this bridge will not start it.");
                    else
                        result = (await wallet.CallDetailedAsync(name, arguments, ct).ConfigureAwait(false)).Response;
                }
                else
                {
                    result = outcome.Response;
                }
            }
        }
        // A call cancelled in the wallet is answered as a cancelled request, as one cancelled while
        // connecting is.
        ct.ThrowIfCancellationRequested();
        return ToolResponse(id, result);
    }

    /// <summary>
    /// Runs under a lock so concurrent callers agree on one attempt. A live client is returned at
    /// once, a running attempt is shared, and a completed refusal is returned again. Any other
    /// completed attempt, whether connected, failed or cancelled, is replaced by a new one.
    /// </summary>
    private Task<ConnectionAttempt> StartConnectionAttempt()
    {
        lock (_connectionTaskGate)
        {
            var connected = _wallet;
            if (connected is not null && !connected.IsDisconnected)
                return Task.FromResult(new ConnectionAttempt(_wallet, null));

            if (_connectionAttempt is { IsCompleted: false } sharedAttempt)
                return sharedAttempt;

            // A refusal holds for the rest of the process: every later call gets the same reason
            // without reconnecting.
            if (_connectionAttempt is { IsCompletedSuccessfully: true, Result.Refusal: not null })
                return _connectionAttempt;

            _connectionAttempt = ConnectWalletAttemptAsync(_stop.Token);
            return _connectionAttempt;
        }
    }

    private async Task<ConnectionAttempt> ConnectWalletAttemptAsync(CancellationToken ct)
    {
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var connected = _wallet;
            // Checked again after taking the gate because another attempt may have connected in
            // the meantime.
            if (connected is not null && !connected.IsDisconnected)
                return new ConnectionAttempt(_wallet, null);

            // The old, disconnected client is disposed before it is replaced.
            _wallet?.Dispose();
            try
            {
                _wallet = await AgentPipeClient.ConnectAsync(_clientName, ct, _connectionOptions).ConfigureAwait(false);
                return new ConnectionAttempt(_wallet, null);
            }
            catch (AgentPipeRefusedException refusal)
            {
                _wallet = null;
                return new ConnectionAttempt(null, refusal.Message);
            }
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Reading Exception marks a failed attempt's exception as observed. Nothing awaits the attempt
    /// that initialize starts.
    /// </summary>
    private static void ObserveConnection(Task<ConnectionAttempt> attempt)
        => _ = attempt.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    private static JsonObject ToolResponse(JsonNode? id, JsonObject result)
    {
        // Only a JSON boolean true counts as success. A missing "ok", or "ok":"true", sets
        // isError.
        var ok = result["ok"] is JsonValue okNode && okNode.TryGetValue<bool>(out var value) && value;
        return Result(id, new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = ToolText(result, ok) }),
            ["isError"] = !ok,
            ["structuredContent"] = result.DeepClone()
        });
    }

    /// <summary>
    /// A result such as {"ok":true,"message":"m","balance":5} has three properties, so only "m"
    /// becomes the text and the balance appears only in structuredContent. A result with more
    /// properties is shown as indented JSON without "ok".
    /// </summary>
    private static string ToolText(JsonObject result, bool ok)
    {
        if (!ok)
            return result["error"]?.GetValue<string>() ?? "The wallet rejected the request. Ask the visitor to check the wallet.";
        if (result["message"] is JsonValue messageNode && messageNode.TryGetValue<string>(out var message) && result.Count <= 3)
            return message;
        var structured = (JsonObject)result.DeepClone();
        structured.Remove("ok");
        if (structured.Count == 1 && structured["message"] is JsonValue structuredMessage && structuredMessage.TryGetValue<string>(out var text))
            return text;
        // Relaxed escaping keeps names such as "Stand-in · this computer" readable; the line that
        // carries the text escapes it again.
        return structured.ToJsonString(new System.Text.Json.JsonSerializerOptions
            { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// Each message is written as one line and flushed. The gate keeps lines from concurrent
    /// requests from interleaving.
    /// </summary>
    private async Task WriteAsync(JsonObject message)
    {
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _output.WriteLineAsync(message.ToJsonString()).ConfigureAwait(false);
            await _output.FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// A null id or value is written as JSON null.
    /// </summary>
    private static JsonObject Result(JsonNode? id, JsonNode? value)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = value?.DeepClone() };

    private static JsonObject Error(JsonNode? id, int code, string message)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    /// <summary>
    /// Returns null for a missing object, a missing property or a value that is not a string.
    /// </summary>
    private static string? String(JsonObject? obj, string name)
        => obj?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}

/// <summary>
/// A refused attempt has no Client and carries the wallet's reason in Refusal.
/// </summary>
internal sealed record ConnectionAttempt(AgentPipeClient? Client, string? Refusal);

/// <summary>
/// Its message is the refusal reason that ToolCallAsync passes on to the client.
/// </summary>
internal sealed class AgentPipeRefusedException : Exception
{
    public AgentPipeRefusedException(string message) : base(message) { }
}
