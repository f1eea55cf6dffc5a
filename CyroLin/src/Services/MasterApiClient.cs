using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CyroLin.Models;

namespace CyroLin.Services;

/// <summary>
/// HTTP-ответ master'а с ошибкой. Несёт код ответа и сырое тело.
/// Наследуется от HttpRequestException.
/// </summary>
public sealed class MasterApiException : System.Net.Http.HttpRequestException
{
    public MasterApiException(int statusCode, string body, string message, bool viaBridge = false)
        : base(message, null, (System.Net.HttpStatusCode)statusCode)
    {
        MasterStatusCode = statusCode;
        Body = body;
        ViaBridge = viaBridge;
    }

    /// <summary>
    /// Status code returned by master, kept apart from the inherited HttpRequestException status.
    /// </summary>
    public int MasterStatusCode { get; }
    public string Body { get; }
    public bool ViaBridge { get; }
}

/// <summary>
/// Почему master недостижим: нет адреса обходного канала, канал молчит, ответ подменён или молчит партнёр.
/// </summary>
public enum MasterUnreachableReason
{
    NoBridgeAddress,
    BridgeSilent,
    Intercepted,
    PartnerSilent,
}

/// <summary>
/// Сетевая недоступность master'а.
/// </summary>
public sealed class MasterUnreachableException : System.Net.Http.HttpRequestException
{
    /// <summary>
    /// Reason and inner exception separate unreachability from an HTTP error reply, which
    /// MasterApiException carries.
    /// </summary>
    public MasterUnreachableException(MasterUnreachableReason reason, string message, Exception inner)
        : base(message, inner) { Reason = reason; }
    public MasterUnreachableReason Reason { get; }
}

/// <summary>
/// JSON calls to the master at the stored <c>AppState.MasterUrl</c>. A reply other than 2xx becomes
/// a <see cref="MasterApiException"/> carrying the master's <c>message</c> when it sent one.
/// </summary>
public sealed class MasterApiClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalStorageRepository _storage;

    public MasterApiClient(IHttpClientFactory httpClientFactory, ILocalStorageRepository storage)
    {
        _httpClientFactory = httpClientFactory;
        _storage = storage;
    }

    public HttpClient CreateClient() => _httpClientFactory.CreateClient("master");

    public async Task<string> GetMasterUrlAsync(CancellationToken ct) =>
        (await _storage.LoadAppStateAsync(ct).ConfigureAwait(false)).MasterUrl.TrimEnd('/');

    public async Task<JsonElement> SendAsync(HttpMethod method, string path, object? payload, string? accessKey, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, await GetMasterUrlAsync(ct).ConfigureAwait(false) + path);
        if (accessKey is not null) request.Headers.Add("X-Access-Key", accessKey);
        if (payload is not null) request.Content = System.Net.Http.Json.JsonContent.Create(payload);

        using var response = await CreateClient().SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new MasterApiException((int)response.StatusCode, body, ReadMessage(body) ?? $"HTTP {(int)response.StatusCode}");
        return string.IsNullOrWhiteSpace(body) ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    private static string? ReadMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
