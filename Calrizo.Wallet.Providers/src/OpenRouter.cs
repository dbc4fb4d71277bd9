using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// PKCE for the OpenRouter sign-in: a code verifier, its S256 challenge and a state, once
/// per sign-in.
/// </summary>
public static class Pkce
{
    /// <summary>The one challenge method this wallet asks for.</summary>
    public const string Method = "S256";

    /// <summary>A code verifier from 32 random bytes, base64url-encoded.</summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>A state from 16 random bytes, so one sign-in's answer is told apart from
    /// any other.</summary>
    public static string NewState() => Base64Url(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// The challenge is the SHA-256 of the verifier's ASCII bytes, base64url-encoded. The verifier
    /// must be ASCII, which Base64Url output always is.
    /// </summary>
    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Each value is escaped. The method is written literally and must stay equal to Pkce.Method,
    /// which ExchangeAsync sends.
    /// </summary>
    public static string AuthUrl(string callbackUrl, string challenge, string state)
        => new Uri(OpenRouterAddress.Root, "auth") + "?callback_url=" + Uri.EscapeDataString(callbackUrl)
         + "&code_challenge=" + Uri.EscapeDataString(challenge)
         + "&code_challenge_method=S256"
         + "&state=" + Uri.EscapeDataString(state);

    /// <summary>
    /// Drops padding and swaps '+' and '/' for '-' and '_'. 32 bytes give 43 characters and 16
    /// bytes give 22.
    /// </summary>
    private static string Base64Url(byte[] raw)
        => Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// One OpenRouter sign-in with PKCE: listens on a loopback port for the browser's callback,
/// then trades the code for a key.
/// </summary>
public sealed class OpenRouterAuth : IDisposable
{
    // Requests on the port that are not the callback; after this many the sign-in gives up.
    private const int MaxStrays = 20;

    // Enough for a request line, its headers and the few hundred bytes any browser sends;
    // what doesn't fit is not ours.
    private const int MaxRequestBytes = 16 * 1024;

    private readonly HttpClient _http;
    private readonly Uri _exchange;
    private readonly TimeSpan _wait;
    private TcpListener? _listener;

    public IPEndPoint EndPoint { get; private set; } = new(IPAddress.Loopback, 0);
    public string AuthUrl { get; private set; } = "";

    /// <summary>How long the sign-in waits for the browser to come back.</summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromMinutes(3);

    private OpenRouterAuth(HttpClient http, string? exchangeUrl, TimeSpan wait)
    {
        _http = http;
        _wait = wait;

        // https always; plain http only to loopback.
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(exchangeUrl) ? OpenRouterAddress.Api + "/auth/keys" : exchangeUrl.Trim(), UriKind.Absolute, out var exchange)
            || string.IsNullOrWhiteSpace(exchange.Host)
            || (exchange.Scheme != Uri.UriSchemeHttps && (exchange.Scheme != Uri.UriSchemeHttp || !OpenAiCompatibleSource.IsLoopback(exchange.Host))))
        {
            // Plain http passes only for a loopback host. Any other http address, or one without a
            // host, is refused here.
            throw new ArgumentException("The key exchange needs a complete https address: the key is never sent in the clear.", nameof(exchangeUrl));
        }

        _exchange = exchange;
        // A new verifier and state per instance, so a sign-in never reuses another's.
        Verifier = Pkce.NewVerifier();
        State = Pkce.NewState();
    }

    /// <summary>
    /// Binds the loopback port and opens the browser at the sign-in page; the browser's
    /// answer is <see cref="WaitAsync"/>'s to get.
    /// </summary>
    public static OpenRouterAuth Start(HttpClient http, Action<string> openBrowser,
        string? exchangeUrl = null, TimeSpan? wait = null)
    {
        var auth = new OpenRouterAuth(http, exchangeUrl, wait ?? DefaultWait);
        try
        {
            auth.Bind();
            openBrowser(auth.AuthUrl);
            return auth;
        }
        catch
        {
            // A failure to bind or to open the browser stops the listener before rethrowing.
            auth.Dispose();
            throw;
        }
    }

    private void Bind()
    {
        // Port 0 lets the system pick a free port. Binding to loopback keeps the callback off the
        // network.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        EndPoint = new IPEndPoint(IPAddress.Loopback, port);
        AuthUrl = Pkce.AuthUrl("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/callback",
            Pkce.Challenge(Verifier), State);
    }

    public string Verifier { get; }
    public string State { get; }

    /// <summary>
    /// Waits for the browser to come back, then trades the code for the key. Stray loopback
    /// requests on the port are answered with a 404 and otherwise ignored, up to <see cref="MaxStrays"/>.
    /// </summary>
    public async Task<string> WaitAsync(CancellationToken ct = default)
    {
        var listener = _listener ?? throw new InvalidOperationException("the sign-in has not started");
        string code;
        try
        {
            // The linked token carries the wait limit. The caller's token is passed separately so
            // a timeout can be told apart from a cancellation.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(_wait);
            code = await ReceiveCodeAsync(listener, linked.Token, ct).ConfigureAwait(false);
        }
        finally
        {
            // The listener stops whether a code arrived or not, so nothing more is accepted during
            // the exchange.
            Dispose();
        }

        // The exchange runs under the caller's token only, not the wait limit.
        return await ExchangeAsync(code, ct).ConfigureAwait(false);
    }

    private async Task<string> ReceiveCodeAsync(TcpListener listener, CancellationToken waitCt, CancellationToken callerCt)
    {
        var strays = 0;
        Task<TcpClient>? nextAccept = null;
        while (true)
        {
            TcpClient client;
            try
            {
                client = await (nextAccept ?? listener.AcceptTcpClientAsync(waitCt).AsTask()).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!callerCt.IsCancellationRequested)
            {
                // Rounded to whole minutes, never below 1: a 20-second wait reads "1 minutes".
                throw new TimeoutException("The OpenRouter sign-in timed out: the browser did not come back within "
                    + Math.Max(1, (int)Math.Round(_wait.TotalMinutes)).ToString(CultureInfo.InvariantCulture) + " minutes. Nothing was received and nothing was sent.");
            }

            using (client)
            {
                // A failed, cut-off or timed-out read gives null and counts as a stray, as does one
                // still idle when the next connection arrives. After a timeout the next accept throws.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(waitCt);
                var read = ReadTargetAsync(client, readCts.Token);
                nextAccept = listener.AcceptTcpClientAsync(waitCt).AsTask();
                // Once a code has come, the listener stops under this accept; its failure is seen here.
                _ = nextAccept.ContinueWith(accept => accept.Exception, TaskContinuationOptions.OnlyOnFaulted);
                if (await Task.WhenAny(read, nextAccept).ConfigureAwait(false) != read)
                {
                    readCts.Cancel();
                }
                var target = await read.ConfigureAwait(false);
                if (target is null || !target.StartsWith("/callback", StringComparison.Ordinal))
                {
                    // Twenty strays are answered, and the twenty-first ends the sign-in.
                    if (++strays > MaxStrays)
                    {
                        throw new InvalidOperationException("The OpenRouter sign-in never reached the wallet's callback.");
                    }

                    await AnswerAsync(client, 404, "Not found. You can close this tab and go back to the wallet.").ConfigureAwait(false);
                    continue;
                }

                var query = ParseQuery(target);
                var error = query.GetValueOrDefault("error");
                if (!string.IsNullOrWhiteSpace(error))
                {
                    // Each failure answers the browser first, so the tab shows why, then throws.
                    await AnswerAsync(client, 400, FailedPage("The sign-in was cancelled at OpenRouter")).ConfigureAwait(false);
                    throw new InvalidOperationException("The OpenRouter sign-in was cancelled: " + error);
                }

                // A missing state compares as null and fails the check.
                if (!string.Equals(query.GetValueOrDefault("state"), State, StringComparison.Ordinal))
                {
                    await AnswerAsync(client, 400, FailedPage("The wallet could not verify this sign-in")).ConfigureAwait(false);
                    throw new InvalidOperationException("The OpenRouter sign-in failed its state check: the answer does not match the sign-in this wallet started.");
                }

                var code = query.GetValueOrDefault("code");
                if (string.IsNullOrWhiteSpace(code))
                {
                    await AnswerAsync(client, 400, FailedPage("The sign-in carried no code")).ConfigureAwait(false);
                    throw new InvalidOperationException("The OpenRouter sign-in came back without a code.");
                }

                await AnswerAsync(client, 200, "You can close this tab and go back to the wallet.").ConfigureAwait(false);
                return code;
            }
        }
    }

    private async Task<string> ExchangeAsync(string code, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["code"] = code,
            ["code_verifier"] = Verifier,
            ["code_challenge_method"] = Pkce.Method,
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, _exchange)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // Read before the status check so the key can be looked for in any answer.
        var answer = await BoundedHttp.ReadJsonAsync(response, ct).ConfigureAwait(false);

        string? key = null;
        try
        {
            key = JsonNode.Parse(answer)?["key"]?.GetValue<string>();
        }
        catch (System.Text.Json.JsonException) { }

        // Both a success status and a non-blank key are required.
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(key))
        {
            // The body is never echoed back: it is where the key would be, were it there.
            throw new InvalidOperationException("OpenRouter did not hand out a key (HTTP " + ((int)response.StatusCode).ToString() + "). Nothing was stored.");
        }

        return key;
    }

    private static async Task<string?> ReadTargetAsync(TcpClient client, CancellationToken ct)
    {
        var stream = client.GetStream();
        var buffer = new byte[MaxRequestBytes];
        var taken = 0;
        // Reading ends when the buffer is full, the peer closes, or the data so far ends with the
        // blank line that closes the headers.
        while (taken < buffer.Length)
        {
            int read;
            try
            {
                read = await stream.ReadAsync(buffer.AsMemory(taken, buffer.Length - taken), ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
            {
                return null;
            }

            if (read == 0)
            {
                break;
            }

            taken += read;

            var headersEnd = taken >= 4 && buffer[taken - 4] == '\r' && buffer[taken - 3] == '\n' && buffer[taken - 2] == '\r' && buffer[taken - 1] == '\n';
            if (headersEnd)
            {
                break;
            }
        }

        // "GET /callback?code=x HTTP/1.1" yields "/callback?code=x". Fewer than two fields gives
        // null, a stray.
        var requestFields = Encoding.ASCII.GetString(buffer, 0, taken).Split("\r\n")[0].Split(' ');
        return requestFields.Length >= 2 ? requestFields[1] : null;
    }

    private static async Task AnswerAsync(TcpClient client, int status, string text)
    {
        var body = Encoding.UTF8.GetBytes(text);
        // Content-Length counts UTF-8 bytes, not characters.
        var head = Encoding.ASCII.GetBytes(
            "HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) + " " + Reason(status) + "\r\n"
            + "Content-Type: text/plain; charset=utf-8\r\n"
            + "Content-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n"
            + "Connection: close\r\n\r\n");
        try
        {
            var stream = client.GetStream();
            await stream.WriteAsync(head).ConfigureAwait(false);
            await stream.WriteAsync(body).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
    }

    private static string Reason(int status) => status switch { 200 => "OK", 400 => "Bad Request", 404 => "Not Found", _ => "Status" };

    private static string FailedPage(string what) => what + ". You can close this tab and go back to the wallet.";

    private static Dictionary<string, string> ParseQuery(string target)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // A callback with no query gives an empty map, which then fails the state check.
        var mark = target.IndexOf('?');
        if (mark < 0)
        {
            return values;
        }

        // For a repeated name the last value wins. A name without '=' gets an empty value.
        foreach (var pair in target[(mark + 1)..].Split('&'))
        {
            var split = pair.IndexOf('=');
            var name = (split < 0 ? pair : pair[..split]).Trim();
            if (name.Length == 0)
            {
                continue;
            }
            // A plus in a query string means a space.
            values[name] = Uri.UnescapeDataString((split < 0 ? "" : pair[(split + 1)..]).Replace('+', ' '));
        }

        return values;
    }

    public void Dispose()
    {
        try
        {
            // Runs from both WaitAsync and a caller's using, so it may be called more than once.
            _listener?.Stop();
        }
        catch (ObjectDisposedException) { }
    }
}
