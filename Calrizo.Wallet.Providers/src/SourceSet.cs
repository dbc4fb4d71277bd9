/*
 * Builds the app's text and speech sources from the settings store and keeps them current. The
 * constructor normalizes the settings, runs Rebuild once, subscribes Rebuild to store changes and
 * starts a loop that scans local runtimes every 30 seconds. Rebuild turns each setting into a
 * source through CreateTextSource and CreateSpeechSource, records settings that fail as invalid
 * entries, and publishes fresh arrays. Every connection made through TextHttp passes
 * ConnectTextAsync, which resolves and filters addresses and marks the sources on that host and
 * port up or down. Dispose unsubscribes, stops the loop and then disposes TextHttp.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>Rebuilds sources from user settings and keeps runtime state fresh.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SourceSet : IDisposable
{
    /// <summary>
    /// Read-only view over an array that Replace swaps whole. Enumeration reads the field once, so
    /// a loop sees one list; Count and the indexer each read it anew, so pairing them across a
    /// Replace can see two different arrays.
    /// </summary>
    private sealed class SourceList<T> : IReadOnlyList<T>
    {
        /// <summary>
        /// Volatile so a reader on another thread sees the latest array after Replace; it starts
        /// empty, so lookups before the first Rebuild find nothing.
        /// </summary>
        private volatile T[] _items = [];
        public T this[int index] => _items[index];
        public int Count => _items.Length;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// ToArray copies the sequence, so later changes to the builder lists in Rebuild do not
        /// reach readers.
        /// </summary>
        public void Replace(IEnumerable<T> sources) => _items = sources.ToArray();
    }

    private readonly SettingsStore _store;
    private readonly SecretStore _secrets;
    private readonly SourceList<ITextSource> _text = new();
    private readonly SourceList<ISpeechSource> _speech = new();
    private readonly object _sourceGate = new();
    /// <summary>
    /// 1 while a Rebuild is running; with _rebuildPending it folds overlapping calls into extra
    /// passes of the running loop.
    /// </summary>
    private int _rebuilding;
    private int _rebuildPending;
    /// <summary>
    /// Sources from the latest publish, keyed by id; when a setting throws during Rebuild, the
    /// source it had before is kept from here. Guarded by _sourceGate.
    /// </summary>
    private Dictionary<string, ITextSource> _lastGood = new(StringComparer.Ordinal);
    private Dictionary<string, ISpeechSource> _lastGoodSpeech = new(StringComparer.Ordinal);
    private IReadOnlyList<InvalidTextSource> _invalid = [];
    /// <summary>
    /// Latest scan result, reused by Rebuild so new local sources start with the last known state.
    /// </summary>
    private IReadOnlyList<RuntimeInfo> _lastScan = [];
    private Task? _scanLoop;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolveEndpoint;
    private readonly CancellationTokenSource _scans = new();
    private readonly bool _refreshCatalog;
    private readonly string _agentFolder;

    public SourceSet(
        SettingsStore store,
        SecretStore secrets,
        HttpClient http,
        Func<string, CancellationToken, Task<IPAddress[]>>? endpointResolver = null,
        string? catalogPath = null,
        string? agentFolder = null)
    {
        // An agent runs in an empty folder of its own, so it has no files to read.
        _agentFolder = agentFolder ?? Path.Combine(Path.GetTempPath(), "calrizo-agent");
        _store = store;
        _secrets = secrets;
        // Plain DNS lookup unless the caller supplies its own resolver.
        _resolveEndpoint = endpointResolver ?? ((host, ct) => Dns.GetHostAddressesAsync(host, ct));
        // Redirects are not followed, so a 3xx reply reaches the source as it is.
        var textHandler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
        };
        // Every connection TextHttp opens goes through ConnectTextAsync, including those made by
        // the catalog and the scanner.
        textHandler.ConnectCallback = ConnectTextAsync;
        // No client-wide timeout: each request is bounded only by its own token and the 15-second
        // connect limit. Buffered bodies are capped at 4 MiB.
        TextHttp = new HttpClient(textHandler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            MaxResponseContentBufferSize = 4 * 1024 * 1024,
        };
        // OpenRouter uses the HttpClient passed in, not TextHttp, so its connections skip
        // ConnectTextAsync.
        OpenRouter = new OpenRouterSource(http, () => secrets.Get("openrouter"), () => secrets.Has("openrouter"));
        Catalog = new OpenRouterCatalog(TextHttp, catalogPath);
        _refreshCatalog = catalogPath != null;
        // The scanner gets AddedEndpoints as a delegate, so it reads the current settings each
        // time it asks.
        Scanner = new RuntimeScanner(TextHttp, AddedEndpoints);
        _store.UpdateIfChanged(Router.EnsureDefaults);
        // Ids are normalized before the chains are built from settings, so chain setup sees the
        // final ids.
        _store.UpdateIfChanged(NormalizeAddedSourceIds);
        _store.UpdateIfChanged(Router.EnsureTextChainFromSettings);
        _store.UpdateIfChanged(Router.EnsureSpeechChainFromSettings);
        // The first Rebuild runs before the Changed subscription and before the scan loop starts,
        // so the lists are filled when the constructor returns.
        Rebuild();
        store.Changed += Rebuild;
        _scanLoop = Task.Run(() => ScanLoop(_scans.Token));
    }

    public OpenRouterSource OpenRouter { get; }
    public OpenRouterCatalog Catalog { get; }
    public IReadOnlyList<ISpeechSource> All => _speech;
    public HttpClient TextHttp { get; }
    public RuntimeScanner Scanner { get; }

    private async ValueTask<Stream> ConnectTextAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        string host = context.DnsEndPoint.Host;
        int port = context.DnsEndPoint.Port;
        SourceSetting? setting = _store.Snapshot().Sources.FirstOrDefault(source =>
            source.AddedByAgent &&
            source.EndpointConfirmed &&
            Uri.TryCreate(source.Endpoint, UriKind.Absolute, out Uri? uri) &&
            !IPAddress.TryParse(uri.Host, out _) &&
            string.Equals(uri.IdnHost, host, StringComparison.OrdinalIgnoreCase) &&
            (uri.IsDefaultPort ? uri.Scheme == "https" ? 443 : 80 : uri.Port) == port);
        IPAddress[] candidates;
        try
        {
            // IP literals skip resolution; a name lookup gets 2 seconds. A timeout or any other
            // failure marks the matching sources unavailable and fails the request.
            candidates = IPAddress.TryParse(host, out IPAddress? literal)
                ? [literal]
                : await _resolveEndpoint(host, ct).WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MarkEndpointUnavailable(host, port, "the endpoint name could not be resolved safely");
            throw new HttpRequestException("The endpoint name could not be resolved safely.", ex);
        }
        // Without such a setting, every resolved address is tried; with one, each address must
        // pass EndpointPolicy.IsAllowedAtUse against the class and addresses the visitor
        // confirmed.
        IPAddress[] usable = setting is null
            ? candidates
            : candidates.Where(address => EndpointPolicy.IsAllowedAtUse(
                address,
                setting.ConfirmedAddressClass,
                setting.ConfirmedAddresses)).ToArray();
        if (usable.Length == 0)
        {
            string reason = setting is null
                ? "the endpoint has no usable address"
                : "the endpoint name resolved to an address outside the visitor's confirmed network";
            MarkEndpointUnavailable(host, port, reason);
            throw new HttpRequestException($"The endpoint is unavailable: {reason}.");
        }
        Exception? last = null;
        // Duplicate addresses are tried once each, in order. The first connection that succeeds
        // marks the sources available and returns its stream; a failed client is disposed before
        // the next address.
        foreach (IPAddress address in usable.Distinct())
        {
            TcpClient? client = null;
            try
            {
                client = new TcpClient(address.AddressFamily);
                await client.ConnectAsync(address, port, ct).ConfigureAwait(false);
                MarkEndpointAvailable(host, port);
                return client.GetStream();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                last = ex;
                client?.Dispose();
            }
        }
        // Reached only when every address failed; the last error is kept as the inner exception.
        MarkEndpointUnavailable(host, port, "the endpoint did not accept a connection");
        throw new HttpRequestException("The endpoint did not accept a connection.", last);
    }

    /// <summary>
    /// Matches by host and port only, so every text and speech source on that endpoint changes
    /// state together, whatever its model.
    /// </summary>
    private void MarkEndpointUnavailable(string host, int port, string reason)
    {
        foreach (OpenAiCompatibleSource source in _text.OfType<OpenAiCompatibleSource>())
            if (EndpointMatches(source.Endpoint, host, port))
                source.MarkUnavailable(reason);
        foreach (OpenAiCompatibleSpeechSource source in _speech.OfType<OpenAiCompatibleSpeechSource>())
            if (EndpointMatches(source.Endpoint, host, port))
                source.MarkUnavailable(reason);
    }

    private void MarkEndpointAvailable(string host, int port)
    {
        foreach (OpenAiCompatibleSource source in _text.OfType<OpenAiCompatibleSource>())
            if (EndpointMatches(source.Endpoint, host, port))
                source.MarkAvailable();
        foreach (OpenAiCompatibleSpeechSource source in _speech.OfType<OpenAiCompatibleSpeechSource>())
            if (EndpointMatches(source.Endpoint, host, port))
                source.MarkAvailable();
    }

    /// <summary>
    /// Writes in the default port by scheme: 443 for https, otherwise 80. The host is compared as
    /// IdnHost without regard to case; an endpoint that does not parse never matches.
    /// </summary>
    private static bool EndpointMatches(string? endpoint, string host, int port)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri))
            return false;
        int actualPort = uri.IsDefaultPort ? uri.Scheme == "https" ? 443 : 80 : uri.Port;
        return actualPort == port && string.Equals(uri.IdnHost, host, StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<ITextSource> Text => _text;
    /// <summary>
    /// Ordinal id match. Rebuild keeps text ids unique, so at most one source can match.
    /// </summary>
    public ITextSource? FindText(string id) => _text.FirstOrDefault(s => s.Id == id);
    public ISpeechSource? FindSpeech(string id) => _speech.FirstOrDefault(s => s.Id == id);

    /// <summary>The model the "kev-llama" judge asks in the Llama app.</summary>
    private const string KevModel = "ggml-org/Kev-4B-GGUF";

    /// <summary>
    /// The guard's judge for any judge but Jev (GuardService's judge factory), asked through
    /// ModelDecisionClient: "kev-llama" is Kev in the Llama app on this computer
    /// (LocalRuntimes.LlamaEndpoint); any other name is the visitor's own text source with that id.
    /// Null when no source has the id.
    /// </summary>
    public IDecisionClient? Judge(string sourceId, int maxInputChars) =>
        (sourceId.Equals("kev-llama", StringComparison.OrdinalIgnoreCase)
            ? new OpenAiCompatibleSource("openai-compatible", KevModel, "Kev", LocalRuntimes.LlamaEndpoint, TextHttp)
            : FindText(sourceId)) is { } source
            ? new ModelDecisionClient(source, maxInputChars)
            : null;

    /// <summary>Settings this app could not turn into a working source.</summary>
    public IReadOnlyList<InvalidTextSource> InvalidTextSources
    {
        get
        {
            // Copied under the lock, so callers hold a snapshot that a later Rebuild cannot
            // change.
            lock (_sourceGate) return _invalid.ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Each call sets pending. If a rebuild is already running, the call returns and the running
    /// loop makes one more pass. For example, a change made mid-build sets pending to 1, the second
    /// call returns at once, and the while loop rebuilds again from the newer snapshot.
    /// </summary>
    private void Rebuild()
    {
        Interlocked.Exchange(ref _rebuildPending, 1);
        if (Interlocked.CompareExchange(ref _rebuilding, 1, 0) == 1) return;
        try
        {
            while (Interlocked.Exchange(ref _rebuildPending, 0) == 1)
            {
                WalletSettings settings = _store.Snapshot();
                var list = new List<ITextSource>();
                var invalid = new List<InvalidTextSource>();
                foreach (SourceSetting setting in settings.Sources)
                {
                    // A setting without a kind is skipped without an entry. One that lists skills
                    // but not "text.generate" is not a text source; an empty skill list counts as
                    // text.
                    if (setting.Kind is null) continue;
                    if (setting.Skills.Count > 0 && !setting.Skills.Contains("text.generate")) continue;
                    try
                    {
                        ITextSource? source = CreateTextSource(setting);
                        if (source is null)
                        {
                            invalid.Add(new(setting.Id, setting.Label ?? setting.Model ?? setting.Id,
                                "This source setting is incomplete."));
                            continue;
                        }
                        // With duplicate ids, the first setting wins and later ones are listed as
                        // invalid.
                        if (list.Any(s => s.Id == source.Id))
                        {
                            invalid.Add(new(setting.Id, setting.Label ?? setting.Model ?? setting.Id,
                                "This source has the same id as another source."));
                            continue;
                        }
                        list.Add(source);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // The error is shown, and the source last published under this setting's
                        // id, if any, is kept, so one bad edit does not remove a working source.
                        invalid.Add(new(setting.Id, setting.Label ?? setting.Model ?? setting.Id, ex.Message));
                        lock (_sourceGate)
                        {
                            if (_lastGood.TryGetValue(setting.Id, out ITextSource? old)
                                && !list.Any(s => s.Id == old.Id))
                                list.Add(old);
                        }
                    }
                }
                var speechList = new List<ISpeechSource>();
                // Only settings listing "audio.transcribe" become speech sources; a setting
                // listing both skills yields a text and a speech source.
                foreach (SourceSetting setting in settings.Sources.Where(s =>
                    s.Kind is not null && s.Skills.Contains("audio.transcribe")))
                {
                    try
                    {
                        ISpeechSource? source = CreateSpeechSource(setting);
                        if (source is null)
                        {
                            invalid.Add(new(setting.Id, setting.Label ?? setting.Model ?? setting.Id,
                                "A speech source needs a model in a program on this computer or on a home server."));
                            continue;
                        }
                        if (speechList.Any(s => s.Id == source.Id))
                        {
                            invalid.Add(new(setting.Id, setting.Label ?? setting.Model ?? setting.Id,
                                "This source has the same id as another source."));
                            continue;
                        }
                        speechList.Add(source);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        invalid.Add(new(setting.Id, setting.Label ?? setting.Model ?? setting.Id, ex.Message));
                        lock (_sourceGate)
                        {
                            if (_lastGoodSpeech.TryGetValue(setting.Id, out ISpeechSource? old)
                                && !speechList.Any(s => s.Id == old.Id))
                                speechList.Add(old);
                        }
                    }
                }
                // OpenRouter is appended on every pass, so the speech list holds it even when no
                // speech settings exist.
                speechList.Add(OpenRouter);
                // The lists are published before the last-good maps and the invalid list are
                // updated. For a moment, readers can see new sources alongside the old invalid
                // list.
                // A rebuilt local source keeps what the last scan saw, so its row does not wait for
                // the next scan.
                ApplyScan(_lastScan, list, speechList);
                _text.Replace(list);
                _speech.Replace(speechList);
                lock (_sourceGate)
                {
                    // The maps are rebuilt from exactly what was just published.
                    _lastGood = list.ToDictionary(s => s.Id, StringComparer.Ordinal);
                    _lastGoodSpeech = speechList.ToDictionary(s => s.Id, StringComparer.Ordinal);
                    _invalid = invalid;
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // If anything outside the per-setting handling throws, the loop ends and the invalid
            // list becomes this single entry.
            lock (_sourceGate) _invalid = new[] { new InvalidTextSource("settings", "Sources", ex.Message) };
        }
        finally
        {
            Interlocked.Exchange(ref _rebuilding, 0);
            // A call that set pending after the last while check saw _rebuilding still at 1 and
            // returned; this check runs its rebuild so the request is not lost.
            if (Volatile.Read(ref _rebuildPending) == 1) Rebuild();
        }
    }

    public ITextSource? CreateTextSource(SourceSetting setting) => CreateTextSource(setting, null);

    /// <summary>
    /// Returns null for an incomplete or unsupported setting and throws ArgumentException when the
    /// endpoint policy refuses the address. A non-blank transientApiKey replaces the stored key for
    /// the openrouter and api kinds.
    /// </summary>
    public ITextSource? CreateTextSource(SourceSetting setting, string? transientApiKey)
    {
        if (setting.Kind is null)
            return null;
        string kind = setting.Kind.Trim().ToLowerInvariant();
        // An agent's program runs on this computer: it needs no model name and no address.
        if (kind == "agent")
            return new AgentCliSource(new AgentCliSource.SourceSettingView(setting.Id, setting.Model, setting.Label,
                setting.AgentFlavor ?? "", setting.AgentCommand ?? "", setting.AgentModel), _agentFolder);
        if (string.IsNullOrWhiteSpace(setting.Model))
            return null;
        // openrouter uses its fixed address. api uses the explicit endpoint, else the service's
        // base URL, else "". Other kinds use the explicit endpoint or their kind's default. Only
        // the api source is built with this value; the others get setting.Endpoint, and this value
        // feeds the policy check.
        string endpoint = kind switch
        {
            "openrouter" => OpenRouterAddress.Api,
            "api" => setting.Endpoint?.Trim() is { Length: > 0 } apiEndpoint
                ? apiEndpoint
                : ApiServices.Find(setting.Service)?.BaseUrl ?? "",
            _ => setting.Endpoint?.Trim() is { Length: > 0 } customEndpoint
                ? customEndpoint
                : OpenAiCompatibleSource.DefaultEndpoint(kind),
        };
        EndpointAssessment assessment = EndpointPolicy.Check(endpoint, false);
        if (!assessment.Allowed)
            throw new ArgumentException(assessment.Message);
        // Captured by the key lambdas below, so a source built with a key uses it on every call.
        string? testKey = string.IsNullOrWhiteSpace(transientApiKey) ? null : transientApiKey.Trim();
        ITextSource? source = kind switch
        {
            "lmstudio" or "ollama" =>
                new OpenAiCompatibleSource(kind, setting.Model.Trim(), setting.Label, setting.Endpoint, TextHttp, null),
            "openai-compatible" when !string.IsNullOrWhiteSpace(setting.Endpoint) =>
                new OpenAiCompatibleSource(kind, setting.Model.Trim(), setting.Label, setting.Endpoint, TextHttp, null),
            "openrouter" => new OpenRouterTextSource(
                setting.Model.Trim(),
                setting.Label,
                setting.SecretRef,
                TextHttp,
                () => testKey ?? _secrets.Get(SecretName(setting.SecretRef)),
                () => testKey != null || _secrets.Has(SecretName(setting.SecretRef)),
                null,
                () => Catalog),
            "api" when !string.IsNullOrWhiteSpace(setting.Service) => new CloudChatSource(
                setting.Service!.Trim().ToLowerInvariant(),
                setting.Model.Trim(),
                setting.Label,
                endpoint,
                TextHttp,
                () => testKey ?? _secrets.Get(ApiSecretName(setting)),
                () => testKey != null || _secrets.Has(ApiSecretName(setting)),
                () => Catalog),
            _ => null,
        };
        // A source added by an agent starts unavailable until the visitor confirms its endpoint.
        if (source is OpenAiCompatibleSource compatible && setting.AddedByAgent && !setting.EndpointConfirmed)
            compatible.MarkUnavailable("waiting for visitor endpoint confirmation");
        return source;
    }

    /// <summary>
    /// Only lmstudio, ollama and openai-compatible with an endpoint make speech sources; others
    /// return null.
    /// </summary>
    public ISpeechSource? CreateSpeechSource(SourceSetting setting)
    {
        if (setting.Kind is null || string.IsNullOrWhiteSpace(setting.Model))
            return null;
        string kind = setting.Kind.Trim().ToLowerInvariant();
        string endpoint = setting.Endpoint?.Trim() is { Length: > 0 } customEndpoint
            ? customEndpoint
            : OpenAiCompatibleSource.DefaultEndpoint(kind);
        if (kind is not ("lmstudio" or "ollama" or "openai-compatible") ||
            (kind == "openai-compatible" && string.IsNullOrWhiteSpace(setting.Endpoint)))
            return null;
        EndpointAssessment assessment = EndpointPolicy.Check(endpoint, false);
        if (!assessment.Allowed)
            throw new ArgumentException(assessment.Message);
        var source = new OpenAiCompatibleSpeechSource(
            kind, setting.Model.Trim(), setting.Label, setting.Endpoint, setting.Languages, TextHttp);
        if (setting.AddedByAgent && !setting.EndpointConfirmed)
            source.MarkUnavailable("waiting for visitor endpoint confirmation");
        return source;
    }

    /// <summary>
    /// A blank reference falls back to the "openrouter" secret.
    /// </summary>
    private static string SecretName(string? secretRef) =>
        string.IsNullOrWhiteSpace(secretRef) ? "openrouter" : secretRef;

    /// <summary>
    /// An explicit SecretRef wins; otherwise the name comes from the service and endpoint.
    /// </summary>
    public static string ApiSecretName(SourceSetting setting) =>
        string.IsNullOrWhiteSpace(setting.SecretRef)
            ? ApiSecretName(setting.Service, setting.Endpoint)
            : setting.SecretRef;

    public static string ApiSecretName(string? service, string? endpoint) => ApiServices.SecretName(service, endpoint);

    /// <summary>
    /// Yields the enabled local-kind settings the scanner may probe, each as its kind and its
    /// scanner address.
    /// </summary>
    private IEnumerable<(string Kind, string Endpoint)> AddedEndpoints() =>
        _store.Snapshot().Sources.Where(s =>
                s.Enabled && Kind(s) is "lmstudio" or "ollama" or "openai-compatible")
            // Pre-arrival sources are loopback defaults. For an added source, keep
            // the name/address/port/transport ceiling until the exact host is
            // confirmed; otherwise the scanner could deliberately probe a link-
            // local default gateway or other exposed address.
            .Where(s => s.EndpointConfirmed || (!s.AddedByAgent && IsLoopbackEndpoint(s.Endpoint)))
            .Select(s => (Kind(s), ScannerEndpoint(Kind(s), s.Endpoint)));

    /// <summary>The kind as the sources are built with it: trimmed and lower case.</summary>
    private static string Kind(SourceSetting setting) => setting.Kind?.Trim().ToLowerInvariant() ?? "";

    /// <summary>
    /// False for an endpoint that does not parse; true for a loopback host or "localhost".
    /// </summary>
    private static bool IsLoopbackEndpoint(string? endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri)) return false;
        return OpenAiCompatibleSource.IsLoopback(uri.Host) ||
            uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pins the OpenRouter endpoint, confirms non-agent loopback endpoints, then renames each
    /// setting to its canonical id and points chain stops at the new id.
    /// </summary>
    private static void NormalizeAddedSourceIds(WalletSettings settings)
    {
        foreach (SourceSetting setting in settings.Sources.Where(s => s.Kind is not null))
        {
            if (setting.Kind!.Equals("openrouter", StringComparison.OrdinalIgnoreCase))
                setting.Endpoint = OpenRouterAddress.Api;
            if (!setting.AddedByAgent && IsLoopbackEndpoint(setting.Endpoint))
                setting.EndpointConfirmed = true;
        }
        (string OldId, string NewId)[] renames = [.. settings.Sources
            // An agent keeps the id its program gave it (AgentPrograms.IdOf).
            .Where(s => s.Kind is not null && !string.IsNullOrWhiteSpace(s.Model) && Kind(s) != "agent")
            .Select(s => (
                s.Id,
                s.Kind!.Equals("openrouter", StringComparison.OrdinalIgnoreCase)
                    ? "openrouter:" + s.Model!.Trim()
                    : s.Kind.Equals("api", StringComparison.OrdinalIgnoreCase)
                        ? SourceIds.Api(s.Service ?? "", s.Model!, s.Endpoint)
                        : OpenAiCompatibleSource.MakeId(Kind(s), s.Model!, s.Endpoint, SkillOf(s))))
            .Where(pair => pair.Item1 != pair.Item2)];
        foreach ((string oldId, string newId) in renames)
        {
            SourceSetting? setting = settings.Sources.FirstOrDefault(s => s.Id == oldId);
            if (setting is null || settings.Sources.Any(s => s.Id == newId && !ReferenceEquals(s, setting)))
                continue;
            setting.Id = newId;
            if (!setting.AddedByAgent && Uri.TryCreate(setting.Endpoint, UriKind.Absolute, out Uri? uri) &&
                (OpenAiCompatibleSource.IsLoopback(uri.Host) ||
                 uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
                setting.EndpointConfirmed = true;
            foreach (SkillChain chain in settings.Chains)
                foreach (ChainStop stop in chain.Stops.Where(stop => stop.SourceId == oldId))
                    stop.SourceId = newId;
        }
    }

    /// <summary>
    /// "audio.transcribe" wins when listed, so a setting with both skills gets a speech-style id
    /// and ApplyScan treats it as speech only.
    /// </summary>
    private static string SkillOf(SourceSetting setting) =>
        setting.Skills.Contains("audio.transcribe") ? "audio.transcribe" : "text.generate";

    public static string ScannerEndpoint(string? kind, string? endpoint)
    {
        string? trimmed = endpoint?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return kind switch
            {
                "lmstudio" => "http://127.0.0.1:1234",
                "ollama" => "http://127.0.0.1:11434",
                _ => "",
            };
        }
        string address = trimmed.Trim().TrimEnd('/');
        if (kind is "lmstudio" or "ollama" && address.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            address = address.Substring(0, address.Length - 3);
        return address;
    }

    /// <summary>
    /// Scans, saves the result for Rebuild, refreshes a cached catalog, applies the scan to the
    /// live lists, then primes OpenRouter prices. Price failures other than cancellation are
    /// ignored.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        // Written without the lock; Rebuild reads whatever result is stored at the time.
        IReadOnlyList<RuntimeInfo> runtimes = _lastScan = await Scanner.ScanAsync(ct).ConfigureAwait(false);
        // Only a catalog kept on disk is refreshed; one made without a cache path is never fetched.
        if (_refreshCatalog)
            await Catalog.RefreshAsync(ct, false).ConfigureAwait(false);
        ApplyScan(runtimes, _text, _speech);
        Task[] primes = _text.OfType<OpenRouterTextSource>().Select(source => source.PrimePricesAsync(ct)).ToArray();
        if (primes.Length != 0)
        {
            try
            {
                await Task.WhenAll(primes).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
            {
            }
        }
    }

    /// <summary>Sets each local source's up and listed from a scan.</summary>
    private void ApplyScan(IReadOnlyList<RuntimeInfo> runtimes, IEnumerable<ITextSource> texts, IEnumerable<ISpeechSource> speeches)
    {
        foreach (SourceSetting setting in _store.Snapshot().Sources)
        {
            if (setting is null || !setting.Enabled || setting.Kind is null || string.IsNullOrEmpty(setting.Model))
                continue;
            string sourceId = OpenAiCompatibleSource.MakeId(Kind(setting), setting.Model, setting.Endpoint, SkillOf(setting));
            string address = ScannerEndpoint(Kind(setting), setting.Endpoint);
            RuntimeInfo? runtime = runtimes.FirstOrDefault(r =>
                r.Kind == Kind(setting) && r.Endpoint.Equals(address, StringComparison.OrdinalIgnoreCase));
            bool running = runtime is not null && runtime.Running;
            bool? up = running ? true : runtime?.Running;
            bool? listed = running ? runtime!.Models.Any(m => m.Id == setting.Model) : null;
            if (SkillOf(setting) == "audio.transcribe")
            {
                // A source is matched by its canonical id or by the setting's own id.
                if (speeches.FirstOrDefault(s => s.Id == sourceId || s.Id == setting.Id) is OpenAiCompatibleSpeechSource speech)
                {
                    speech.Up = up;
                    speech.Listed = listed;
                }
            }
            else
            {
                if (texts.FirstOrDefault(s => s.Id == sourceId || s.Id == setting.Id) is OpenAiCompatibleSource text)
                {
                    text.Up = up;
                    text.Listed = listed;
                }
            }
        }
    }

    /// <summary>
    /// Scans every 30 seconds until the token is cancelled.
    /// </summary>
    private async Task ScanLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RefreshAsync(ct).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // After a failure the loop still waits 30 seconds before retrying; cancelling that
                // wait ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false); }
                catch { break; }
            }
        }
    }

    /// <summary>
    /// Unsubscribes first so no rebuild starts, then cancels the loop and waits up to 2 seconds,
    /// ignoring its errors. The HttpClient passed to the constructor is left open.
    /// </summary>
    public void Dispose()
    {
        _store.Changed -= Rebuild;
        _scans.Cancel();
        try { _scanLoop?.WaitAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); } catch { }
        _scans.Dispose();
        TextHttp.Dispose();
    }
}
