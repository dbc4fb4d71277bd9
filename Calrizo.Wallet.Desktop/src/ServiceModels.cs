/*
 * Asks an OpenAI-style service which models a key may use and returns their ids. It builds
 * {address}/models and sends a GET with the key as a Bearer token. Every failure becomes an
 * exception: a bad address, a non-success status, or an answer without a "data" array.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Calrizo.Wallet.Desktop;

/// <summary>The models an OpenAI-style service lists for a key (GET {address}/models).</summary>
internal static class ServiceModels
{
    /// <summary>The model ids, sorted; throws when the service cannot be read or refuses the key.</summary>
    public static async Task<IReadOnlyList<string>> ListAsync(HttpClient http, string address, string key, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(address.TrimEnd('/') + "/models", UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            throw new ArgumentException("the address is not a web address");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        // The linked token ends on the caller's cancellation or after 20 seconds, whichever comes
        // first, and it covers both the send and the reading of the body.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("the service answered " + (int)response.StatusCode, null, response.StatusCode);
        // TextHttp caps a buffered answer at 4 MB.
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false));
        if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("the answer has no list of models");
        // Entries that are not objects with a string "id", and empty ids, are dropped. Duplicates
        // go, and the ordinal sort puts "B" before "a".
        return data.EnumerateArray()
            .Select(m => m.ValueKind == JsonValueKind.Object && m.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null)
            .OfType<string>().Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
    }
}
