/*
 * Thin JSON client for the agent's server API: each call posts to a path under one base URL using
 * the shared serializer options. EnsureSuccess turns every non-success status into an exception,
 * preferring the server's own "error" text. A bearer token is attached only when one is given, so
 * registration can run before a token exists. Downloads are limited to HTTPS on the API's host and
 * are size-checked before and after copying.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace EvsaVan;

internal sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(45) };
    private readonly string _base;
    private readonly string _token;

    public ApiClient(string apiBase, string token = "")
    {
        // Trimming lets each method append paths starting with '/' without doubling the slash when
        // the base ends in one.
        _base = apiBase.TrimEnd('/');
        _token = token;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ElbevanAgent/0.2.0");
        if (!string.IsNullOrWhiteSpace(token))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<RegistrationResponse> RegisterAsync(
        string invite, string mode, bool mediaConsent, CancellationToken cancellation)
    {
        // Registration telemetry has no remote-desktop id or path and no full inventory. The
        // invite and mode are then written into the same dictionary, overwriting any keys of the
        // same name.
        Dictionary<string, object?> telemetry = MachineInfo.Collect("", "", mode == "permanent", mediaConsent, false);
        telemetry["invite"] = invite;
        telemetry["support_mode"] = mode;
        using HttpResponseMessage response = await _http.PostAsJsonAsync(_base + "/register/", telemetry, Json.Options, cancellation);
        await EnsureSuccess(response);
        // An empty body is an error here, whereas HeartbeatAsync substitutes a default response.
        return await response.Content.ReadFromJsonAsync<RegistrationResponse>(Json.Options, cancellation)
               ?? throw new InvalidDataException("Registro sin respuesta.");
    }

    public async Task<HeartbeatResponse> HeartbeatAsync(Dictionary<string, object?> telemetry, CancellationToken cancellation)
    {
        using HttpResponseMessage response = await _http.PostAsJsonAsync(_base + "/heartbeat/", telemetry, Json.Options, cancellation);
        await EnsureSuccess(response);
        return await response.Content.ReadFromJsonAsync<HeartbeatResponse>(Json.Options, cancellation) ?? new HeartbeatResponse();
    }

    public async Task ReportActionAsync(
        string id, string state, string result = "", string error = "", CancellationToken cancellation = default)
    {
        using HttpResponseMessage response = await _http.PostAsJsonAsync(
            _base + "/actions/" + Uri.EscapeDataString(id) + "/result/",
            new { state, progress = state == "running" ? 10 : 100, result, error }, Json.Options, cancellation);
        await EnsureSuccess(response);
    }

    public async Task DisableAsync(CancellationToken cancellation = default)
    {
        using HttpResponseMessage response = await _http.PostAsJsonAsync(_base + "/disable/", new { }, Json.Options, cancellation);
        await EnsureSuccess(response);
    }

    public async Task DownloadAsync(string absoluteUrl, string destination, long expectedSize, CancellationToken cancellation)
    {
        // A relative or malformed URL throws here, before any request is sent.
        var uri = new Uri(absoluteUrl, UriKind.Absolute);
        var origin = new Uri(_base + "/", UriKind.Absolute);
        // Only the scheme and host are compared with the API base, ignoring case.
        if (uri.Scheme != Uri.UriSchemeHttps || !uri.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("El origen de la actualización no está autorizado.");
        using HttpResponseMessage response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation);
        await EnsureSuccess(response);
        long? length = response.Content.Headers.ContentLength;
        // The server must declare a Content-Length equal to the expected size. A missing header,
        // or an expected size of 0 or less, is rejected before anything is written.
        if (expectedSize <= 0 || length != expectedSize) throw new InvalidDataException("El tamaño anunciado de la actualización no coincide.");
        using Stream source = await response.Content.ReadAsStreamAsync(cancellation);
        using FileStream target = new(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        await source.CopyToAsync(target, cancellation);
        // This second check catches a stream that ends before the declared length.
        if (target.Length != expectedSize) throw new InvalidDataException("La descarga quedó incompleta.");
    }

    /// <summary>
    /// Reads the error body without a cancellation token.
    /// </summary>
    private static async Task EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // A JSON body with an "error" string becomes the message; non-JSON bodies and JSON bodies
        // without "error" give a generic HTTP error.
        string content = await response.Content.ReadAsStringAsync();
        try
        {
            using JsonDocument document = JsonDocument.Parse(content);
            JsonElement error = document.RootElement.GetProperty("error");
            // This exception does not match the catch filter below, so it reaches the caller
            // unchanged.
            throw new InvalidOperationException(error.GetString() ?? $"Error HTTP {(int)response.StatusCode}");
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException)
        {
            throw new HttpRequestException($"Elbevan Server respondió HTTP {(int)response.StatusCode}.");
        }
    }

    public void Dispose() => _http.Dispose();
}
