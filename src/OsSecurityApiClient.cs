/*
 * Sends authenticated JSON requests to a base URL and returns the response body as a JSON element.
 * PostAsync and GetAsync both join base and path with Combine, attach a bearer token and a JSON
 * Accept header, and share one HttpClient with a 20-second timeout. A non-success status throws
 * InvalidOperationException with the status code and at most 240 characters of the body. A success
 * passes through Unwrap, which strips up to two levels of a "data" envelope.
 */
using System.Text;
using System.Text.Json;

namespace LorviRa;

public sealed class OsSecurityApiClient
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<JsonElement?> PostAsync(string apiBaseUrl, string path, string bearerToken, object body, CancellationToken ct)
    {
        var url = Combine(apiBaseUrl, path);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        var json = JsonSerializer.Serialize(body);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException($"API {path} HTTP {(int)res.StatusCode}: {Trim(text)}");
        return Unwrap(text);
    }

    public async Task<JsonElement?> GetAsync(string apiBaseUrl, string pathWithQuery, string bearerToken, CancellationToken ct)
    {
        var url = Combine(apiBaseUrl, pathWithQuery);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException($"API GET HTTP {(int)res.StatusCode}: {Trim(text)}");
        return Unwrap(text);
    }

    /// <summary>
    /// Returns null for an empty or whitespace body. For {"data":{"data":{...}}} the inner object
    /// is returned, and for {"data":[...]} the array. An object without data, or any non-object
    /// root, is returned whole. Clone is needed because the parsed document is disposed when the
    /// method returns.
    /// </summary>
    static JsonElement? Unwrap(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement.Clone();
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data))
        {
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("data", out var nested))
                return nested.Clone();
            return data.Clone();
        }
        return root;
    }

    static string Combine(string baseUrl, string path)
    {
        var b = (baseUrl ?? "").TrimEnd('/');
        if (!path.StartsWith('/')) path = "/" + path;
        return b + path;
    }

    static string Trim(string text) => text.Length > 240 ? text[..240] : text;
}
