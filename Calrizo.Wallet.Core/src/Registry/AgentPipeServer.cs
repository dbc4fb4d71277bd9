/*
 * Runs the wallet's end of a per-user named pipe that bridge programs connect to, and serves each
 * connection on its own background task. A connection starts with a hello frame, read within ten
 * seconds and tied to the peer process the pipe reports; AdmitAsync then lets the agent in from
 * its stored record or asks the visitor through the consent window. After the hello reply, request
 * frames are answered one at a time: HandleAsync sends each to the registry service, the settings
 * store, the activity log or the site administration, and the answer carries the request's id
 * back. The agent's record is read again for every request, so a withdrawn access or a changed
 * Full access switch applies from the next request. Start begins accepting, and Dispose cancels
 * the one token that ends the accept loop and every open connection.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Help;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Registry;

/// <summary>
/// What an agent with Full access may do to a site through the wallet's engine (WalletEngine has
/// these members), so open sessions follow at once.
/// </summary>
public interface ISiteAdministration
{
    void Pause(string origin);
    void Resume(string origin);
    /// <summary>
    /// SiteAccess passes "revoked by " followed by the acting agent's label as why.
    /// </summary>
    void Revoke(string origin, string why);
    /// <summary>
    /// SiteAccess maps the block action to true and unblock to false.
    /// </summary>
    void Block(string origin, bool blocked);

    /// <summary>The limits of one site, or (null) the wallet's, changed.</summary>
    void LimitsChanged(string? origin);
}

/// <summary>
/// The wallet's side of the agent pipe that calrizo-mcp connects to. A bridge says hello; the
/// wallet names the program at the other end, asks the visitor the first time that program
/// connects, and then carries out one request at a time through the registry service. Full access
/// is read from the agent's record on every request, so the visitor's switch counts at once.
/// </summary>
public sealed class AgentPipeServer : IDisposable
{
    /// <summary>The bridge program's file name on this system.</summary>
    public static string BridgeFileName => OperatingSystem.IsWindows() ? "calrizo-mcp.exe" : "calrizo-mcp";

    /// <summary>
    /// Passed to Framing.ReadAsync as the largest frame it reads for the hello (64 KiB).
    /// </summary>
    private const int MaximumHelloBytes = 65536;
    /// <summary>
    /// The frame limit for each request after the hello (1 MiB).
    /// </summary>
    private const int MaximumRequestBytes = 1048576;
    /// <summary>
    /// A bridge that sends no hello within this time makes WaitAsync throw TimeoutException, which
    /// the accept loop takes as the quiet end of that connection.
    /// </summary>
    private static readonly TimeSpan HelloWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The longest wait for the next request; past it the same TimeoutException closes the
    /// connection.
    /// </summary>
    private static readonly TimeSpan IdleWait = TimeSpan.FromMinutes(30);

    private readonly RegistryPlatformService _registry;
    private readonly SettingsStore _store;
    private readonly ActivityLog _activity;
    private readonly ISiteAdministration _sites;
    private readonly IAgentProcessInfo _processes;
    private readonly IAgentConsentUi _consent;
    private readonly IEndpointConfirmationUi _endpoints;
    private readonly ISecretDeletionUi _deletions;
    private readonly string _pipeName;
    private readonly Action<Exception>? _log;
    /// <summary>
    /// Cancelled only by Dispose; its token stops the accept loop's wait and flows into the reads
    /// and work of every open connection.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <param name="sites">Carries out set_site_access and set_limits (the engine).</param>
    /// <param name="pipeName">WalletPaths.McpPipeName() unless given.</param>
    /// <param name="log">Receives what went wrong on a connection; the connection is then closed.</param>
    public AgentPipeServer(RegistryPlatformService registry, SettingsStore store, ActivityLog activity, ISiteAdministration sites,
        IAgentProcessInfo processes, IAgentConsentUi consent, IEndpointConfirmationUi endpoints, ISecretDeletionUi deletions,
        string? pipeName = null, Action<Exception>? log = null)
    {
        _registry = registry;
        _store = store;
        _activity = activity;
        _sites = sites;
        _processes = processes;
        _consent = consent;
        _endpoints = endpoints;
        _deletions = deletions;
        // A caller may give another pipe name; otherwise the wallet's own name is used.
        _pipeName = pipeName ?? WalletPaths.McpPipeName();
        _log = log;
    }

    /// <summary>Starts accepting bridges in the background; Dispose stops it.</summary>
    public void Start() => _ = Task.Run(async () =>
    {
        // An error that escapes the accept loop is logged and the loop is not started again;
        // OutOfMemoryException is not caught here.
        try { await AcceptLoopAsync().ConfigureAwait(false); }
        catch (Exception error) when (error is not OutOfMemoryException) { _log?.Invoke(error); }
    });

    /// <summary>
    /// Only cancels: each open connection ends when its pending read or work sees the token, and
    /// disposes its own pipe.
    /// </summary>
    public void Dispose() => _stop.Cancel();

    private async Task AcceptLoopAsync()
    {
        // Called once, before the first server instance is created.
        WalletPaths.PrepareSocketFolder(_pipeName);
        while (!_stop.IsCancellationRequested)
        {
            // A fresh instance for each bridge, so another can connect while earlier ones are
            // still served; CurrentUserOnly keeps the pipe to programs of the same user account.
            var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            WalletPaths.CloseSocketToOtherUsers(_pipeName);
            try
            {
                // Cancellation by Dispose disposes the unused instance and ends the loop.
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Another user's program, or a connection that broke at once: the next one is
                // waited for after a short pause, so a lasting fault does not spin.
                await pipe.DisposeAsync().ConfigureAwait(false);
                // 200 ms between failed accepts.
                await Task.Delay(200).ConfigureAwait(false);
                continue;
            }
            // The loop goes straight on to the next instance; from here the pipe belongs to this
            // task, whose finally disposes it however serving ends.
            _ = Task.Run(async () =>
            {
                // Errors outside the listed kinds are reported through log; either way only this
                // connection closes.
                try { await ServeAsync(pipe, _stop.Token).ConfigureAwait(false); }
                catch (Exception error) when (error is OperationCanceledException or TimeoutException or IOException
                    or InvalidDataException or ObjectDisposedException)
                {
                    // The bridge left, went quiet or sent what is no frame: only its connection ends.
                }
                catch (Exception error) when (error is not OutOfMemoryException) { _log?.Invoke(error); }
                finally { await pipe.DisposeAsync().ConfigureAwait(false); }
            });
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // When no process id can be read, observed stays null and AgentIdentity.From gets only the
        // name the bridge gives.
        var pid = _processes.PeerProcessId((int)pipe.SafePipeHandle.DangerousGetHandle());
        var observed = pid is { } id ? _processes.Describe(id) : null;
        // A null frame ends the connection without a reply, as does a parse failure or a first
        // frame whose type is not "hello".
        var helloFrame = await Framing.ReadAsync(pipe, MaximumHelloBytes, ct).WaitAsync(HelloWait, ct).ConfigureAwait(false);
        var hello = helloFrame is null ? null : AgentPipeProtocol.Parse(helloFrame);
        if (hello is null || Text(hello, "type") != "hello") return;
        var agent = AgentIdentity.From(Text(hello, "name"), observed);

        // A refusal is written as an error frame before the connection closes, so the bridge can
        // show the visitor's reason.
        if (await AdmitAsync(pipe, agent, ct).ConfigureAwait(false) is { } refusal)
        {
            await Framing.WriteAsync(pipe, AgentPipeProtocol.Serialize(AgentPipeProtocol.Error(refusal)), ct).ConfigureAwait(false);
            return;
        }
        // fullAccess is true only when the record is allowed with Full access now; both null and
        // false from Access give false here.
        await Framing.WriteAsync(pipe, AgentPipeProtocol.Serialize(new JsonObject
        {
            ["type"] = "hello",
            ["ok"] = true,
            ["agent"] = agent.Name,
            ["fullAccess"] = Access(agent.Id) == true,
            ["version"] = WalletPaths.Version,
        }), ct).ConfigureAwait(false);

        // AdmitAsync has already stamped LastUsed for this connection, so the loop counts its five
        // minutes from here.
        var lastUsed = DateTimeOffset.UtcNow;
        // A null frame (the bridge closed) ends the loop quietly; thirty idle minutes throw
        // TimeoutException instead.
        while (await Framing.ReadAsync(pipe, MaximumRequestBytes, ct).WaitAsync(IdleWait, ct).ConfigureAwait(false) is { } frame)
        {
            var request = AgentPipeProtocol.Parse(frame);
            // A request without a string id cannot be answered by id, so the connection ends
            // without a reply.
            if (request is null || Text(request, "type") != "request" || Text(request, "id") is not { } requestId) return;
            // Read again per request: if the visitor turns off Full access during a session, the
            // next request already runs with full false.
            var access = Access(agent.Id);
            var answer = access is null
                ? AgentPipeProtocol.Error("The visitor took back this agent's access to the wallet. Ask them to allow it again.")
                : await WhileConnectedAsync(pipe, ct, gone =>
                    HandleAsync(agent, Text(request, "operation") ?? "", request["arguments"] as JsonObject ?? [], access.Value, gone)).ConfigureAwait(false);
            // The answer carries the request's id so the bridge can match it, including the error
            // for withdrawn access.
            answer["id"] = requestId;
            await Framing.WriteAsync(pipe, AgentPipeProtocol.Serialize(answer), ct).ConfigureAwait(false);
            // After telling the bridge its access was withdrawn, the wallet closes the connection.
            if (access is null) return;
            // Limits store writes to one per five minutes: requests at minutes 1 and 4 write
            // nothing, one at minute 6 writes and restarts the count.
            if (DateTimeOffset.UtcNow - lastUsed > TimeSpan.FromMinutes(5))
            {
                lastUsed = DateTimeOffset.UtcNow;
                _store.Update(s => { if (s.Agents.FirstOrDefault(a => a.Id == agent.Id) is { } r) r.LastUsed = lastUsed; });
            }
        }
    }

    /// <summary>
    /// Runs work that may wait for the visitor. The bridge sends nothing while it waits for an
    /// answer, so a read that ends means it left (or broke the protocol): the work's token is
    /// cancelled, which closes any window it opened, and the connection is closed after it.
    /// </summary>
    private static async Task<T> WhileConnectedAsync<T>(Stream pipe, CancellationToken ct, Func<CancellationToken, Task<T>> work)
    {
        // Linked to the connection's token, so stopping the server also cancels the work.
        using var gone = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A one-byte read on the same stream: it finishes with 0 when the bridge closes, or with 1
        // if it sends something, and that byte would then be missing from the next frame.
        var watch = pipe.ReadAsync(new byte[1], gone.Token).AsTask();
        // The continuation may run after the using block has disposed gone, hence the
        // ObjectDisposedException catch.
        _ = watch.ContinueWith(_ => { try { gone.Cancel(); } catch (ObjectDisposedException) { } }, TaskScheduler.Default);
        T result;
        try { result = await work(gone.Token).ConfigureAwait(false); }
        finally
        {
            // Taken before the Cancel below, because that Cancel itself ends the watch.
            var left = watch.IsCompleted;
            gone.Cancel();
            var read = 0;
            // A watch ended by that Cancel throws OperationCanceledException and counts as neither
            // leaving nor sending.
            try { read = await watch.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            // Thrown from finally, so it replaces any error from the work; as an IOException it
            // closes the connection quietly in the accept loop.
            if (left || read != 0) throw new EndOfStreamException("The bridge left before the wallet answered.");
        }
        return result;
    }

    /// <summary>Null while the agent may not act; else whether it has Full access now.</summary>
    private bool? Access(string agentId) =>
        _store.Read(s => s.Agents.FirstOrDefault(a => a.Id == agentId) is { Status: "allowed" } r ? r.FullAccess : (bool?)null);

    /// <summary>
    /// Lets a known agent in, refuses a blocked one, and asks the visitor about a new one; returns
    /// why the bridge is refused, or null. A bridge that goes away closes the question.
    /// </summary>
    private async Task<string?> AdmitAsync(NamedPipeServerStream pipe, AgentIdentity agent, CancellationToken ct)
    {
        // One timestamp is used both for a known agent's LastUsed and for a new record.
        var now = DateTimeOffset.UtcNow;
        // Null means no record for this agent id, so the visitor is asked.
        var status = _store.Read(s => s.Agents.FirstOrDefault(a => a.Id == agent.Id)?.Status);
        if (status == "blocked") return "The visitor blocked this agent. They can remove the block in the wallet under My MCP.";
        // Any other recorded status admits the bridge; Access then decides for each request
        // whether it may act.
        if (status is not null)
        {
            _store.Update(s => { if (s.Agents.FirstOrDefault(a => a.Id == agent.Id) is { } r) r.LastUsed = now; });
            return null;
        }

        AgentConsentAnswer answer;
        try
        {
            // Runs under WhileConnectedAsync: a bridge that leaves cancels the window, and
            // AdmitAsync throws EndOfStreamException instead of returning.
            answer = await WhileConnectedAsync(pipe, ct, gone =>
                _consent.AskAgentAsync(new AgentConsentModel(agent, false, !agent.ParentIsInterpreter), gone)).ConfigureAwait(false);
        }
        catch (RegistryPromptBusyException busy) { answer = new AgentConsentAnswer(AgentConsentDecision.Denied, false) { Error = busy.Message }; }

        // A busy prompt was turned into a denial carrying its message, which the default case
        // returns.
        switch (answer.Decision)
        {
            case AgentConsentDecision.Allow:
            case AgentConsentDecision.Block:
                // Allow and Block both save an answer, so the visitor is not asked again on later
                // connections.
                var allowed = answer.Decision == AgentConsentDecision.Allow;
                _store.Update(s =>
                {
                    // Removing before adding keeps a single record per agent id.
                    s.Agents.RemoveAll(a => a.Id == agent.Id);
                    // Full access is stored only when the visitor chose it and the parent is not
                    // an interpreter.
                    s.Agents.Add(new AgentRecord
                    {
                        Id = agent.Id,
                        Name = agent.Name,
                        Status = allowed ? "allowed" : "blocked",
                        FullAccess = allowed && answer.FullAccess && !agent.ParentIsInterpreter,
                        LastUsed = now,
                        ExecutablePath = agent.ObservedParentPath ?? "",
                    });
                });
                // The log line matches the record: "with Full access" is added under the same
                // three conditions.
                _activity.Add(new ActivityEntry
                {
                    Origin = "wallet",
                    Kind = "agent",
                    Outcome = allowed ? "allowed" : "blocked",
                    Actor = RegistryPlatformService.Visitor,
                    Change = (allowed ? "Allowed " : "Blocked ") + agent.Name + (allowed && answer.FullAccess && !agent.ParentIsInterpreter ? " with Full access" : ""),
                });
                // A block refuses this connection at once, as well as later ones.
                return allowed ? null : "The visitor blocked this agent.";
            case AgentConsentDecision.NotNow:
                // Nothing is saved, so the next connection asks again.
                return "The visitor answered not now. Ask them before trying again.";
            default:
                // Covers a denial, a busy prompt and any other decision; nothing is saved for them
                // either.
                return answer.Error ?? "The visitor did not answer.";
        }
    }

    // ---- Operations -------------------------------------------------------------------

    private async Task<JsonObject> HandleAsync(AgentIdentity agent, string operation, JsonObject args, bool full, CancellationToken ct)
    {
        // The label recorded as actor by the registry and the activity log for everything this
        // agent changes.
        var actor = agent.Name + " (agent)";
        try
        {
            // Every case returns an answer object; the cases limited to Full access check full
            // before they change anything.
            switch (operation)
            {
                case "help":
                    // A topic goes to HelpCatalog.Get, whose error for an unknown topic reaches
                    // the agent through the catch below.
                    return new JsonObject { ["ok"] = true, ["message"] = Optional(args, "topic") is { } topic ? HelpCatalog.Get(topic) : HelpCatalog.OverviewForAgent() };
                case "status":
                    return Status(full);
                case "list_runtimes":
                    return await RuntimesAsync(ct).ConfigureAwait(false);
                case "add_source":
                    // The endpoint confirmation window is passed along, so the registry can ask
                    // the visitor about an address.
                    return Result(await _registry.AddSourceAsync(new SourceDraft(Required(args, "kind"), Required(args, "model"),
                        Optional(args, "endpoint"), List(args, "skills"), List(args, "languages"), Optional(args, "label")),
                        actor, agent.Name, _endpoints, ct).ConfigureAwait(false));
                case "update_source":
                    return Result(await _registry.UpdateSourceAsync(Required(args, "source_id"), new SourceUpdate(Optional(args, "kind"),
                        Optional(args, "model"), Optional(args, "endpoint"), List(args, "skills"), List(args, "languages"), Optional(args, "label")),
                        actor, agent.Name, _endpoints, ct).ConfigureAwait(false));
                case "remove_source":
                    return await RemoveAsync(Required(args, "source_id"), actor, full, ct).ConfigureAwait(false);
                case "enable_source":
                {
                    var id = Required(args, "source_id");
                    // A missing or non-boolean enabled is an argument error and changes nothing.
                    var enabled = Flag(args, "enabled") ?? throw new ArgumentException("enable_source needs enabled: true or false.");
                    // Without Full access a built-in or paid source cannot be switched; an unknown
                    // id goes on to EnableSource, which reports it.
                    if (_registry.ListSources().FirstOrDefault(s => s.Id == id) is { } info && (info.BuiltIn || info.Paid) && !full)
                        return AgentPipeProtocol.Error("Switching a built-in or paid source needs Full access. Ask the visitor to do it in the wallet.");
                    return Result(_registry.EnableSource(id, enabled, actor));
                }
                case "test_source":
                    return await TestAsync(Required(args, "source_id"), ct).ConfigureAwait(false);
                case "set_order":
                    return Result(_registry.SetOrder(Required(args, "skill"), Optional(args, "language"),
                        List(args, "source_ids") ?? throw new ArgumentException("set_order needs source_ids."), actor));
                case "request_api_key_entry":
                {
                    var id = Required(args, "source_id");
                    // The registry decides whether this agent may set a key for the source; a
                    // refusal is returned as it is.
                    var check = _registry.CanSetApiKey(id, actor, full);
                    if (!check.Ok) return Result(check);
                    // The source's name is shown in the window when known, otherwise its id.
                    var name = _registry.ListSources().FirstOrDefault(s => s.Id == id)?.Name ?? id;
                    return Result(await _consent.RequestApiKeyEntryAsync(new ApiKeyEntryRequest(id, name, actor, agent.Id, true, full), ct).ConfigureAwait(false));
                }
                case "set_api_key":
                {
                    var id = Required(args, "source_id");
                    var key = Required(args, "key");
                    // Checked after both arguments are read, so a missing one is reported first.
                    if (!full)
                        return AgentPipeProtocol.Error("set_api_key needs Full access. Use request_api_key_entry instead: the visitor types the key in the wallet.");
                    return Result(await _registry.SetApiKeyAsync(id, key, actor, true).ConfigureAwait(false));
                }
                case "activity":
                    return Activity(args, full);
                case "list_sites":
                    // Site origins and their limits are shown only with Full access; Status gives
                    // others counts alone.
                    return full ? Sites() : NeedsFullAccess(operation);
                case "set_site_access":
                    return full ? SiteAccess(Required(args, "origin"), Required(args, "action"), actor) : NeedsFullAccess(operation);
                case "set_limits":
                    return full ? SetLimits(args, actor) : NeedsFullAccess(operation);
                default:
                    // Names the operation that was asked for, so the agent sees what it called.
                    return AgentPipeProtocol.Error($"The wallet has no operation '{operation}'. Call tools/list for the tools.");
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException)
        {
            // A wrong argument, an unknown help topic or a failed write: the agent reads why and
            // the connection stays.
            return AgentPipeProtocol.Error(error is ArgumentException or KeyNotFoundException ? error.Message : "The wallet could not do that: " + error.Message);
        }
    }

    private static JsonObject NeedsFullAccess(string operation) =>
        AgentPipeProtocol.Error(operation + " needs Full access. The visitor can turn it on for this agent in the wallet under My MCP.");

    /// <summary>
    /// Sources, their order per skill and language, sites and today's spending for the agent.
    /// </summary>
    private JsonObject Status(bool full)
    {
        var settings = _store.Snapshot();
        // Today is taken in local time.
        var (spent, calls) = _activity.Today(DateTimeOffset.Now);
        // Full access lists each origin with its state; otherwise only counts per state leave the
        // wallet, such as {"allowed": 3, "paused": 1}.
        var sites = full
            ? (JsonNode)new JsonArray(settings.Sites.Select(s => (JsonNode)new JsonObject { ["origin"] = s.Origin, ["status"] = SiteState(s) }).ToArray())
            : new JsonObject(settings.Sites.GroupBy(SiteState).Select(g => KeyValuePair.Create(g.Key, (JsonNode?)g.Count())));
        return new JsonObject
        {
            ["ok"] = true,
            ["fullAccess"] = full,
            ["sources"] = new JsonArray(_registry.ListSources().Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id,
                ["name"] = s.Name,
                ["kind"] = s.Kind,
                ["model"] = s.Model,
                ["skills"] = Array(s.Skills),
                ["languages"] = Array(s.Languages),
                ["runs"] = s.Runs,
                ["paid"] = s.Paid,
                ["enabled"] = s.Enabled,
                ["builtIn"] = s.BuiltIn,
                ["hasApiKey"] = s.HasApiKey,
                ["state"] = s.State,
                ["stateText"] = s.StateText,
            }).ToArray()),
            ["order"] = new JsonArray(_registry.ListChains().Select(c => (JsonNode)new JsonObject
            {
                ["skill"] = c.Skill,
                ["language"] = c.Language,
                ["source_ids"] = Array(c.OrderedSourceIds),
            }).ToArray()),
            ["sites"] = sites,
            ["today"] = new JsonObject { ["spent"] = Money.ToSpec(spent), ["calls"] = calls },
        };
    }

    /// <summary>
    /// Runtimes on this computer with their models. An address an agent added, or another
    /// computer, shows only whether it answered and how many models it has.
    /// </summary>
    private async Task<JsonObject> RuntimesAsync(CancellationToken ct)
    {
        // Host and port of each endpoint an agent added.
        var agentAdded = _store.Read(s => s.Sources.Where(x => x.AddedByAgent && x.Endpoint is not null)
            .Select(x => Authority(x.Endpoint)).ToHashSet());
        var runtimes = await _registry.ListRuntimesAsync(ct).ConfigureAwait(false);
        return new JsonObject
        {
            ["ok"] = true,
            ["runtimes"] = new JsonArray(runtimes.Select(r =>
            {
                var open = EndpointPolicy.Check(r.Endpoint, false).IsLoopback && !agentAdded.Contains(Authority(r.Endpoint));
                var item = new JsonObject
                {
                    ["kind"] = r.Kind,
                    ["endpoint"] = r.Endpoint,
                    ["running"] = r.Running,
                    ["answered"] = r.Running || r.HttpStatus is not null,
                    ["modelCount"] = r.Models.Count,
                    ["latencyMs"] = r.LatencyMs,
                    ["httpStatus"] = r.HttpStatus,
                };
                if (open)
                    item["models"] = new JsonArray(r.Models.Select(m => (JsonNode)new JsonObject { ["id"] = m.Id, ["name"] = m.Name, ["loaded"] = m.Loaded }).ToArray());
                return (JsonNode)item;
            }).ToArray()),
        };
    }

    /// <summary>A source with a saved key goes only with Full access, and the visitor decides whether the key goes too.</summary>
    private async Task<JsonObject> RemoveAsync(string id, string actor, bool full, CancellationToken ct)
    {
        var info = _registry.ListSources().FirstOrDefault(s => s.Id == id);
        // A trial without applyChanges, which shows whether removal would succeed before any
        // window opens.
        var check = _registry.RemoveSource(id, actor, false, applyChanges: false);
        // A failed check is returned; a source with no saved key, or one that is not listed, is
        // removed at once.
        if (!check.Ok || info is null || !info.HasApiKey) return Result(check.Ok ? _registry.RemoveSource(id, actor) : check);
        // With a saved key the agent needs Full access before the visitor is asked.
        if (!full) return AgentPipeProtocol.Error("This source has a saved key; removing it needs Full access.");
        bool deleteKey;
        // The visitor's answer decides only whether the key is deleted; the source is removed
        // either way.
        try { deleteKey = await _deletions.ConfirmSecretDeletionAsync(new SecretDeletionRequest(id, info.Name, actor), ct).ConfigureAwait(false); }
        catch (RegistryPromptBusyException busy) { return AgentPipeProtocol.Error(busy.Message); }
        return Result(_registry.RemoveSource(id, actor, deleteKey));
    }

    /// <summary>The answer's first 80 characters come back only from a source on this computer or one the visitor confirmed.</summary>
    private async Task<JsonObject> TestAsync(string id, CancellationToken ct)
    {
        // The test's outcome and its latency are always returned; whether the answer's text is
        // shown is decided below.
        var result = await _registry.TestSourceAsync(id, true, null, ct).ConfigureAwait(false);
        var answer = result.Ok ? new JsonObject { ["ok"] = true, ["message"] = result.Message } : AgentPipeProtocol.Error(result.Message);
        answer["latencyMs"] = result.LatencyMs;
        var setting = _store.Read(s => s.Source(id));
        // Shown when the source has no setting, was not added by an agent, had its endpoint
        // confirmed, or points to a loopback address.
        var shown = setting is null || !setting.AddedByAgent || setting.EndpointConfirmed
            || (setting.Endpoint is { } e && EndpointPolicy.Check(e, false).IsLoopback);
        // A 200-character answer comes back as its first 80 characters.
        if (result.Ok && shown && result.Detail is { } detail) answer["answer"] = detail.Length > 80 ? detail[..80] : detail;
        return answer;
    }

    private JsonObject Activity(JsonObject args, bool full)
    {
        // 50 when not given; 0 or 501 is an argument error.
        var limit = Number(args, "limit") ?? 50;
        if (limit is < 1 or > 500) throw new ArgumentException("limit must be from 1 to 500.");
        DateTimeOffset? since = null;
        // A time without an offset is read as UTC.
        if (Optional(args, "since") is { } text)
            since = DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                ? at : throw new ArgumentException("since must be an ISO date or time, such as 2026-01-31T09:00:00Z.");
        // Without since only limit entries are fetched; with it all entries are fetched, filtered
        // by time, then cut to limit.
        var entries = _activity.Recent(since is null ? limit : int.MaxValue).Where(e => since is null || e.At >= since).Take(limit);
        return new JsonObject
        {
            ["ok"] = true,
            ["entries"] = new JsonArray(entries.Select(e => (JsonNode)new JsonObject
            {
                // Without Full access a site's origin is replaced by its label and its change and
                // note are left out; wallet entries keep origin and change.
                ["at"] = e.At.ToString("o", CultureInfo.InvariantCulture),
                ["origin"] = full || e.Origin == "wallet" ? e.Origin : SiteLabel(e.Origin),
                ["kind"] = e.Kind,
                ["outcome"] = e.Outcome,
                ["skill"] = e.Skill,
                ["source"] = e.Source,
                ["actor"] = e.Actor,
                ["milliseconds"] = e.Milliseconds,
                ["cost"] = e.Cost,
                ["change"] = full || e.Origin == "wallet" ? e.Change : null,
                ["note"] = full ? e.Note : null,
            }).ToArray()),
        };
    }

    private JsonObject Sites() => new()
    {
        ["ok"] = true,
        ["sites"] = new JsonArray(_store.Snapshot().Sites.Select(s => (JsonNode)new JsonObject
        {
            // Every site with its state, limits and last request, for agents with Full access
            // only.
            ["origin"] = s.Origin,
            ["status"] = SiteState(s),
            ["skills"] = Array(s.Skills),
            ["budget"] = s.Budget,
            ["perDay"] = s.PerDay,
            ["callsPerDay"] = s.CallsPerDay,
            ["lastRequest"] = s.LastRequest?.ToString("o", CultureInfo.InvariantCulture),
        }).ToArray()),
    };

    /// <summary>Everything but allowing: a site is allowed only in its own consent window.</summary>
    private JsonObject SiteAccess(string origin, string action, string actor)
    {
        // An unknown origin is reported before any action runs.
        if (_store.Read(s => s.Site(origin)) is null) return AgentPipeProtocol.Error("The wallet has no site " + origin + ". Call list_sites for the exact origins.");
        switch (action)
        {
            case "pause": _sites.Pause(origin); break;
            case "resume": _sites.Resume(origin); break;
            case "revoke": _sites.Revoke(origin, "revoked by " + actor); break;
            case "block": _sites.Block(origin, true); break;
            case "unblock": _sites.Block(origin, false); break;
            // Allow is refused by name rather than as an unknown action.
            case "allow": return AgentPipeProtocol.Error("Only the visitor can allow a site, in the window the site opens when it asks.");
            default: return AgentPipeProtocol.Error("action must be one of revoke, block, unblock, pause, resume.");
        }
        // Logged only after an action was carried out.
        _activity.Add(new ActivityEntry { Origin = origin, Kind = "change", Outcome = action, Actor = actor, Change = action + " " + origin });
        return new JsonObject { ["ok"] = true, ["message"] = "Done: " + action + " " + origin + "." };
    }

    private JsonObject SetLimits(JsonObject args, string actor)
    {
        // Every argument is parsed before anything changes, so one bad value stops the whole call.
        var origin = Optional(args, "origin");
        var walletPerDay = MoneyArg(args, "wallet_per_day");
        var sitePerDay = MoneyArg(args, "site_per_day");
        var sessionBudget = MoneyArg(args, "default_session_budget");
        var siteCalls = Number(args, "site_calls_per_day");
        var budget = MoneyArg(args, "budget");
        var perDay = MoneyArg(args, "per_day");
        var calls = Number(args, "calls_per_day");
        // A comparison with a missing value is false, so only a given negative count is refused.
        if (siteCalls < 0 || calls < 0) throw new ArgumentException("A call limit cannot be below zero.");
        // True when any of the three site limits is given.
        if (origin is null && (budget ?? perDay ?? (object?)calls) is not null)
            throw new ArgumentException("budget, per_day and calls_per_day are a site's limits: give its origin too.");
        if (origin is not null && _store.Read(s => s.Site(origin)) is null)
            return AgentPipeProtocol.Error("The wallet has no site " + origin + ". Call list_sites for the exact origins.");
        // Describes each given value, such as "wallet_per_day 2.00 USD, calls_per_day 10" for
        // those two arguments.
        var changes = new[] { ("wallet_per_day", walletPerDay), ("site_per_day", sitePerDay), ("default_session_budget", sessionBudget),
                ("site_calls_per_day", siteCalls?.ToString(CultureInfo.InvariantCulture)), ("budget", budget), ("per_day", perDay),
                ("calls_per_day", calls?.ToString(CultureInfo.InvariantCulture)) }
            .Where(c => c.Item2 is not null).Select(c => c.Item1 + " " + c.Item2).ToList();
        if (changes.Count == 0) throw new ArgumentException("set_limits changed nothing: give at least one limit.");
        // A single Update applies the wallet's limits and the site's limits together.
        _store.Update(s =>
        {
            if (walletPerDay is not null) s.Limits.WalletPerDay = walletPerDay;
            if (sitePerDay is not null) s.Limits.SitePerDay = sitePerDay;
            if (sessionBudget is not null) s.Limits.DefaultSessionBudget = sessionBudget;
            if (siteCalls is not null) s.Limits.SiteCallsPerDay = siteCalls.Value;
            // The site is looked up again inside the update; without an origin only wallet limits
            // change.
            if (origin is null || s.Site(origin) is not { } site) return;
            if (budget is not null) site.Budget = budget;
            if (perDay is not null) site.PerDay = perDay;
            if (calls is not null) site.CallsPerDay = calls;
        });
        // The site's origin goes out only when just its own limits changed; any wallet limit in
        // the same call passes null.
        _sites.LimitsChanged(origin is not null && walletPerDay is null && sitePerDay is null && sessionBudget is null && siteCalls is null ? origin : null);
        var words = "Limits" + (origin is null ? "" : " of " + origin) + ": " + string.Join(", ", changes);
        // Wallet-wide changes are logged under the origin "wallet".
        _activity.Add(new ActivityEntry { Origin = origin ?? "wallet", Kind = "change", Outcome = "changed", Actor = actor, Change = words });
        return new JsonObject { ["ok"] = true, ["message"] = words + "." };
    }

    // ---- Small parts ------------------------------------------------------------------

    private static JsonObject Result(RegistryOperationResult result)
    {
        if (!result.Ok) return AgentPipeProtocol.Error(result.Message);
        var answer = new JsonObject { ["ok"] = true, ["message"] = result.Message };
        // source_id is added only when the registry names a source, as after adding one.
        if (result.Id is not null) answer["source_id"] = result.Id;
        return answer;
    }

    /// <summary>
    /// Paused wins over the stored status, which is otherwise written in lower case.
    /// </summary>
    private static string SiteState(SiteRecord site) => site.Paused ? "paused" : site.Status.ToString().ToLowerInvariant();

    /// <summary>The same origin always gives the same label, and the label does not give the origin away.</summary>
    private static string SiteLabel(string origin) =>
        "site-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin)))[..10].ToLowerInvariant();

    private static string? Authority(string? endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? uri.IdnHost.ToLowerInvariant() + ":" + uri.Port : null;

    private static JsonArray Array(IEnumerable<string> items) => new(items.Select(i => (JsonNode)i).ToArray());

    /// <summary>
    /// Only a string value counts; a number or object under the name gives null.
    /// </summary>
    private static string? Text(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// A missing name and a JSON null both give null; any other non-string is an argument error.
    /// </summary>
    private static string? Optional(JsonObject args, string name) => args[name] switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => throw new ArgumentException(name + " must be a string."),
    };

    /// <summary>
    /// An empty string counts as missing.
    /// </summary>
    private static string Required(JsonObject args, string name) =>
        Optional(args, name) is { Length: > 0 } s ? s : throw new ArgumentException("The tool needs " + name + ".");

    /// <summary>
    /// A single non-string item rejects the whole list.
    /// </summary>
    private static IReadOnlyList<string>? List(JsonObject args, string name) => args[name] switch
    {
        null => null,
        JsonArray a when a.All(i => i is JsonValue v && v.TryGetValue<string>(out _)) => a.Select(i => i!.GetValue<string>()).ToList(),
        _ => throw new ArgumentException(name + " must be a list of strings."),
    };

    /// <summary>
    /// Only JSON true or false; "true" as a string is refused.
    /// </summary>
    private static bool? Flag(JsonObject args, string name) => args[name] switch
    {
        null => null,
        JsonValue v when v.TryGetValue<bool>(out var b) => b,
        _ => throw new ArgumentException(name + " must be true or false."),
    };

    /// <summary>
    /// 10 and 10.0 give 10; 10.5 and numbers beyond the int range are argument errors.
    /// </summary>
    private static int? Number(JsonObject args, string name) => args[name] switch
    {
        null => null,
        JsonValue v when v.TryGetValue<int>(out var i) => i,
        JsonValue v when v.TryGetValue<double>(out var d) && d == Math.Floor(d) && d is >= int.MinValue and <= int.MaxValue => (int)d,
        _ => throw new ArgumentException(name + " must be a whole number."),
    };

    /// <summary>"1.00 USD" as Money writes it; "1.00" alone is taken as dollars.</summary>
    private static string? MoneyArg(JsonObject args, string name)
    {
        // Not given stays null, so SetLimits leaves that limit unchanged.
        if (Optional(args, name) is not { } text) return null;
        text = text.Trim();
        // Tried as written, then with Money.Currency added, so "1.5" is read as 1.5 in that
        // currency; either way it is stored in Money's own written form.
        if (Money.TryParse(text, out var amount) || Money.TryParse(text + " " + Money.Currency, out amount)) return Money.ToSpec(amount);
        throw new ArgumentException(name + " must be an amount such as 1.00 USD.");
    }
}
