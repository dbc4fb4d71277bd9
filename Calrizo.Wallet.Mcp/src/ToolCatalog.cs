/*
 * Builds the list of tools the bridge publishes. Tools assembles one JSON object per tool through
 * Tool, which turns the name and schema pairs made by Prop and ArrayProp into a closed object
 * schema with an optional required list. All wraps a freshly built list for publishing, and
 * Contains rebuilds the same list only to test a requested name. Nothing is cached or shared
 * between calls, so each caller gets nodes it owns and can attach anywhere. The file also declares
 * PipeCallFailure, the kind that AgentPipeClient.CallDetailedAsync returns beside its response so
 * a caller can tell a real answer from a closed, timed-out or cancelled call.
 */
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Mcp;

/// <summary>
/// Lists the tools the bridge publishes, each with a JSON Schema for its input. The descriptions
/// are what the agent reads, so their wording is part of the behaviour.
/// </summary>
internal static class ToolCatalog
{
    /// <summary>
    /// Each call builds new nodes, because a node already attached to one array cannot be added to
    /// another.
    /// </summary>
    public static JsonArray All() => new(Tools());

    /// <summary>
    /// Rebuilds the whole catalog on every lookup; the match on name is exact and case-sensitive.
    /// </summary>
    public static bool Contains(string name) =>
        Tools().Any(tool => tool["name"] is JsonValue value &&
            value.TryGetValue<string>(out var candidate) &&
            candidate == name);

    /// <summary>
    /// The tool names here are the operation names the agent sends, so renaming one changes the
    /// contract with the wallet.
    /// </summary>
    private static JsonNode[] Tools() =>
    [
        Tool("help", "Explain the CALRIZO wallet and how to manage it. Call this first when you do not know the wallet. Optional topic returns one embedded article.",
            [Prop("topic", "string", "Optional help topic. Without it, return a short overview and the topic list.")]),
        Tool("status", "Show skills, sources and their state, source order, connected-site counts by state unless you have Full access, today's spend, and whether this agent has Full access. Without Full access no site names are returned.", []),
        Tool("list_runtimes", "Scan this computer for LM Studio, Ollama, the Llama app, and confirmed OpenAI-compatible runtimes. The wallet contacts each listed address to list models. For endpoints added by an agent, return only running state, whether it answered, model count, latency, and HTTP status; never return remote model names.", []),
        Tool(
            "add_source",
            "Add a model source to the wallet. Prefer a local runtime. The wallet contacts a loopback runtime to list models; the standard LM Studio and Ollama ports can be added immediately, while another computer or a different loopback port is shown to the visitor in a wallet window before it is saved, scanned, or contacted. After adding, call test_source and set_order.",
            [
                Prop("kind", "string", "Source kind: lmstudio, ollama, openai-compatible, or openrouter."),
                Prop("model", "string", "The model id offered by the runtime or provider."),
                Prop("endpoint", "string", "Optional complete http or https base endpoint. Loopback is this computer; another host needs visitor confirmation and plain http is not encrypted."),
                ArrayProp("skills", "The one skill this source serves: text.generate (the default) or audio.transcribe for a speech model in the runtime, such as Qwen3-ASR in the Llama app. Add the same model twice to serve both."),
                ArrayProp("languages", "Optional primary language tags; an empty list means any language."),
                Prop("label", "string", "Optional friendly name shown in the wallet; the wallet cleans it and adds the endpoint location."),
            ],
            required: ["kind", "model"]),
        Tool(
            "update_source",
            "Edit an added source. Omitted optional parameters stay unchanged; built-in sources cannot be edited. Changing to another computer needs the visitor's confirmation in a wallet window before the setting changes.",
            [
                Prop("source_id", "string", "The source id returned by add_source or shown by status."),
                Prop("kind", "string", "Optional replacement source kind."),
                Prop("model", "string", "Optional replacement model id."),
                Prop("endpoint", "string", "Optional replacement endpoint."),
                ArrayProp("skills", "Optional replacement skill list."),
                ArrayProp("languages", "Optional replacement language list."),
                Prop("label", "string", "Optional replacement friendly label."),
            ],
            required: ["source_id"]),
        Tool(
            "remove_source",
            "Remove an added source from wallet settings and its route stops. A source with a saved key needs Full access and asks the visitor whether to delete or keep that key. Built-in sources must be disabled instead.",
            [Prop("source_id", "string", "The added source id to remove.")],
            required: ["source_id"]),
        Tool(
            "enable_source",
            "Enable or disable a source without removing it. Changing a built-in speech or paid source needs Full access; an added model source can be changed after normal agent approval.",
            [
                Prop("source_id", "string", "The source id."),
                Prop("enabled", "boolean", "True to enable the source; false to skip it in routing."),
            ],
            required: ["source_id", "enabled"]),
        Tool(
            "test_source",
            "Make one tiny test call through the wallet's source test path. Return ok or not ok, latency, and the first 80 answer characters only for a loopback or visitor-confirmed source; never return an answer from an unconfirmed remote endpoint.",
            [Prop("source_id", "string", "The source id to test.")],
            required: ["source_id"]),
        Tool(
            "set_order",
            "Set the fallback order for one skill and optional language. The first source is tried first. The wallet refuses unknown ids or an order that leaves the skill with no source able to serve it, and records the change.",
            [
                Prop("skill", "string", "Skill name, such as audio.transcribe or text.generate."),
                Prop("language", "string", "Optional language tag; omit for the default route."),
                ArrayProp("source_ids", "The complete ordered list of source ids that can serve this skill."),
            ],
            required: ["skill", "source_ids"]),
        Tool(
            "request_api_key_entry",
            "Open a key field in the wallet so the visitor types the provider key. Prefer this: the wallet never returns the key to the agent. A second request for the same source is refused, and an agent may open at most three such fields per hour.",
            [Prop("source_id", "string", "The API-key source id.")],
            required: ["source_id"]),
        Tool(
            "set_api_key",
            "Write an API key supplied by the visitor into the wallet. Prefer request_api_key_entry; this value is never returned or read back. Any key supplied through this tool, including a new key, needs Full access.",
            [
                Prop("source_id", "string", "The API-key source id."),
                Prop("key", "string", "The key handed to you by the visitor; do not guess or print it."),
            ],
            required: ["source_id", "key"]),
        Tool(
            "activity",
            "Show recent wallet activity newest first. Without Full access, site origins become stable site hash labels and free-text notes are omitted; with Full access, site names and full entries are returned. It never includes audio, prompts, transcripts, or keys.",
            [
                Prop("limit", "integer", "Optional number of entries, 1 to 500; default 50."),
                Prop("since", "string", "Optional ISO date/time; return entries at or after it."),
            ]),
        Tool("list_sites", "Full access only: list site names and access states.", []),
        Tool(
            "set_site_access",
            "Full access only: pause, resume, revoke, block, or unblock a site's access. Visitor consent cannot be bypassed.",
            [
                Prop("origin", "string", "The site's exact origin, such as https://example.com."),
                Prop("action", "string", "One of revoke, block, unblock, pause, resume, or allow. Allow still requires the visitor consent window."),
            ],
            required: ["origin", "action"]),
        Tool(
            "set_limits",
            "Full access only: change wallet or site budgets/call limits. Ask the visitor first in normal use.",
            [
                Prop("origin", "string", "Optional exact site origin for site-specific limits."),
                Prop("wallet_per_day", "string", "Optional whole-wallet daily money limit, for example 1.00 USD."),
                Prop("site_per_day", "string", "Optional default site daily money limit."),
                Prop("site_calls_per_day", "integer", "Optional default calls per site per day."),
                Prop("default_session_budget", "string", "Optional default budget per session."),
                Prop("budget", "string", "Optional site budget per session when origin is supplied."),
                Prop("per_day", "string", "Optional site daily money limit when origin is supplied."),
                Prop("calls_per_day", "integer", "Optional site daily call limit when origin is supplied."),
            ]),
    ];

    /// <summary>
    /// Builds the input schema for one tool. It rejects any parameter not listed, so a new argument
    /// must be added here before an agent can send it.
    /// </summary>
    private static JsonObject Tool(
        string name,
        string description,
        (string Name, JsonObject Schema)[] properties,
        string[]? required = null)
    {
        // Each property keeps its schema object, which is fresh per call because Prop and
        // ArrayProp allocate a new one.
        var propertySchemas = new JsonObject();
        // Properties are copied in the order given. JsonObject keeps insertion order, so the
        // published schema lists parameters just as the catalog writes them, for example source_id
        // before enabled for enable_source.
        foreach (var (propertyName, propertySchema) in properties)
        {
            // Indexer assignment adds the key or replaces it, so a repeated property name would
            // keep only the later schema instead of throwing. Attaching also gives the node a
            // parent. That works only because each Prop or ArrayProp result is new; adding one
            // node to two tools would throw InvalidOperationException.
            propertySchemas[propertyName] = propertySchema;
        }

        // "properties" is always written, even when empty. For tools declared with no parameters,
        // such as status or list_sites, the schema is then an object with empty properties and no
        // extra keys allowed, so an empty arguments object is the only input it accepts.
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = propertySchemas,
            ["additionalProperties"] = false,
        };
        // The "required" key is left out when there are none, rather than written as an empty
        // array.
        if (required is { Length: > 0 })
        {
            // Each name is wrapped as its own JsonValue, and the cast to JsonNode? matches the
            // JsonArray constructor's element type. For example, set_order yields ["skill",
            // "source_ids"], while activity and set_limits pass no list, so every parameter of
            // theirs stays optional.
            schema["required"] = new JsonArray(required.Select(item => (JsonNode?)JsonValue.Create(item)).ToArray());
        }
        // The entry carries name, description and inputSchema. Contains reads "name" back as a
        // string, so that key must stay a plain string value for lookups to match.
        return new JsonObject
        {
            ["name"] = name,
            ["description"] = description,
            ["inputSchema"] = schema,
        };
    }

    /// <summary>
    /// The type string is written as given and not checked here. A stated range such as 1 to 500
    /// for activity's limit exists only in the description text, so the schema itself does not
    /// bound it; the example value appears as {"type": "integer", "description": ...}.
    /// </summary>
    private static (string Name, JsonObject Schema) Prop(string name, string type, string description) =>
        (name, new JsonObject { ["type"] = type, ["description"] = description });

    /// <summary>
    /// Every array parameter holds strings only.
    /// </summary>
    private static (string Name, JsonObject Schema) ArrayProp(string name, string description) =>
        (name, new JsonObject
        {
            ["type"] = "array",
            ["description"] = description,
            ["items"] = new JsonObject { ["type"] = "string" },
        });
}

/// <summary>
/// Kind of outcome returned with each CallDetailedAsync result. Every value except None comes with
/// an error object built by AgentPipeProtocol.Error in place of a wallet answer.
/// </summary>
internal enum PipeCallFailure
{
    /// <summary>
    /// Returned only after a frame is read whose "id" is a string equal to the request's id. That
    /// id is removed before the response reaches the caller, and the successful call is recorded so
    /// a later end of stream reads as an idle close.
    /// </summary>
    None,
    /// <summary>
    /// Returned when the client was already disconnected on entry, when the stream ended, or on an
    /// IO error, a disposed pipe or unparseable data, including more than eight frames for other
    /// ids. In every case except the first, the call disconnects the client, which then stays
    /// closed, so the caller must connect a new one.
    /// </summary>
    Closed,
    /// <summary>
    /// Returned when a single frame read passes the call timeout. The pipe is closed, because the
    /// late answer could otherwise be read as the reply to the next request.
    /// </summary>
    TimedOut,
    /// <summary>
    /// Returned when the caller's token fires. A cancel while still waiting for the semaphore
    /// leaves the connection usable, while a cancel after the slot was taken, during the write or a
    /// read, disconnects it.
    /// </summary>
    Cancelled,
}
