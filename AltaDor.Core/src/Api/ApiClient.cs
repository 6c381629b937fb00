/*
 * Sends the app's JSON API calls and fails over across a list of base endpoints. Each public call
 * builds a delegate that sends one request through Mg02Transport and reads the reply with
 * ReadResponseAsync, and ExecuteAsync runs that delegate against each candidate from the endpoint
 * registry in turn. Failover statuses and retryable exceptions move on to the next endpoint, and
 * the first success is reported back to the registry. Calls that take a token are routed through
 * ExecuteSignedAsync, while activation and commerce content send no token. The HttpClient and the
 * registry are shared by every call and are released together in Dispose.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using AltaDor.Core.Models;

namespace AltaDor.Core.Api;

public sealed class ApiClient : IDisposable
{
    public const string BaseUrl = "https://api.vpn-service.example/v2/ac/";
    private readonly HttpClient _httpClient;
    private readonly ServerUtcClock _serverClock = new();
    /// <summary>
    /// Provides both the ordered candidate endpoints and the DoH URL list, and learns which
    /// endpoint last worked through MarkSuccessful.
    /// </summary>
    private readonly ApiEndpointRegistry _endpointRegistry = new();
    /// <summary>
    /// The same options serialize request bodies and deserialize responses, so JSON matches
    /// property names regardless of case. Properties marked with JsonPropertyName still use those
    /// exact names.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public ApiClient()
    {
        var handler = DnsBootstrap.CreateHandler();
        // The handler is passed to HttpClient with the default disposal behaviour, so disposing
        // _httpClient also disposes the handler.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(25)
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
    }

    public Task<IReadOnlyList<string>> GetDohUrlsAsync(CancellationToken cancellationToken = default) =>
        _endpointRegistry.GetDohUrlsAsync(cancellationToken);

    public Task<ActivationResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken = default) =>
        ExecuteAsync(async (baseUri, ct) =>
        {
            // The request is serialized inside the lambda, so it is serialized again for each
            // endpoint that gets tried.
            using var response = await Mg02Transport.SendAsync(_httpClient, baseUri, HttpMethod.Post, "activate/", serviceToken: null,
                JsonSerializer.SerializeToUtf8Bytes(request, _jsonOptions), ct);
            return await ReadResponseAsync<ActivationResponse>(response, ct);
        }, cancellationToken);

    public Task<CommerceContentResponse> GetWindowsCommerceAsync(CancellationToken cancellationToken = default) =>
        ExecuteAsync(async (baseUri, ct) =>
        {
            // This is a GET with no body and no token, and the platform filter is part of the
            // relative path.
            using var response = await Mg02Transport.SendAsync(_httpClient, baseUri, HttpMethod.Get,
                "content/campaigns/?platform=windows", serviceToken: null, payload: null, ct);
            return await ReadResponseAsync<CommerceContentResponse>(response, ct);
        }, cancellationToken);

    public Task<AccountResponse> GetStatusAsync(string token, CancellationToken cancellationToken = default) =>
        ExecuteSignedAsync<AccountResponse>(HttpMethod.Get, "status/", token, null, cancellationToken);

    public Task<HybridConfigResponse> GetConfigsAsync(string token, CancellationToken cancellationToken = default) =>
        ExecuteSignedAsync<HybridConfigResponse>(HttpMethod.Get, "configs/", token, null, cancellationToken);

    public Task<TrafficReportResponse> ReportTrafficAsync(string token, TrafficReportRequest report, CancellationToken cancellationToken = default)
    {
        // This runs once before failover starts, and the same byte array is resent to every
        // endpoint tried.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(report, _jsonOptions);
        return ExecuteSignedAsync<TrafficReportResponse>(HttpMethod.Post, "traffic/report/", token, bytes, cancellationToken);
    }

    /// <summary>
    /// This is the shared path for token-bearing calls. It forwards the method, endpoint, token and
    /// optional body unchanged and parses the reply into T, which must be a class with a
    /// parameterless constructor.
    /// </summary>
    private Task<T> ExecuteSignedAsync<T>(HttpMethod method, string endpoint, string token, byte[]? bodyBytes,
        CancellationToken cancellationToken) where T : class, new() =>
        ExecuteAsync(async (baseUri, ct) =>
        {
            using var response = await Mg02Transport.SendAsync(_httpClient, baseUri, method, endpoint, token, bodyBytes, ct);
            return await ReadResponseAsync<T>(response, ct);
        }, cancellationToken);

    /// <summary>
    /// Endpoints are tried strictly in the registry's order, one at a time. For example, if the
    /// first candidate answers with a failover status and the second returns a parsable success,
    /// that parsed object is returned and the second endpoint is marked successful. Any exception
    /// that is neither an ApiFailoverException nor accepted by the failover policy propagates at
    /// once without trying further endpoints.
    /// </summary>
    private async Task<T> ExecuteAsync<T>(Func<Uri, CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        IReadOnlyList<Uri> candidates = await _endpointRegistry.GetEndpointsAsync(cancellationToken);
        Exception? lastFailure = null;
        foreach (Uri baseUri in candidates)
        {
            try
            {
                T response = await operation(baseUri, cancellationToken);
                // Marking happens only after the response has also been parsed, so an endpoint
                // that returns unreadable JSON is not recorded as successful.
                _endpointRegistry.MarkSuccessful(baseUri);
                return response;
            }
            catch (ApiFailoverException ex)
            {
                // This catch has no cancellation check, so a failover status still moves on to the
                // next endpoint even after cancellation has been requested.
                lastFailure = ex;
            }
            catch (Exception ex) when (ApiFailoverPolicy.ShouldFailover(ex) && !cancellationToken.IsCancellationRequested)
            {
                // Once the token is cancelled, the filter is false and the exception propagates
                // instead of trying another endpoint.
                lastFailure = ex;
            }
        }

        // This is reached when every candidate failed or the list was empty. In the empty case,
        // lastFailure is still null, so there is no inner exception.
        throw new HttpRequestException("ارتباط با سرویس برقرار نشد. لطفاً اتصال اینترنت را بررسی کرده و دوباره تلاش کنید.", lastFailure);
    }

    private async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        where T : class, new()
    {
        // The body is read before the status is checked, which consumes the content even on error
        // responses.
        string raw = await response.Content.ReadAsStringAsync(cancellationToken);
        // Statuses chosen by the failover policy become ApiFailoverException, which is the signal
        // ExecuteAsync uses to try the next endpoint.
        if (!response.IsSuccessStatusCode && ApiFailoverPolicy.ShouldFailover(response.StatusCode))
            throw new ApiFailoverException(response.StatusCode, $"API endpoint returned HTTP {(int)response.StatusCode}.");

        T? parsed = null;
        try
        {
            // Deserialization is attempted for every status, but for an unsuccessful status only
            // the status code reaches the caller.
            parsed = JsonSerializer.Deserialize<T>(raw, _jsonOptions);
        }
        catch (JsonException)
        {
            // Non-JSON error page. Deliberately do not expose it.
        }

        // Unsuccessful statuses that are not failover statuses end the whole call, because
        // HttpRequestException alone does not match the ApiFailoverException catch.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"API request failed with HTTP {(int)response.StatusCode}.");

        // This covers a successful status with a non-JSON body, or a body that deserializes to
        // null, such as the literal null.
        return parsed ?? throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: پاسخ API قابل خواندن نیست.");
    }

    /// <summary>
    /// Only ReadResponseAsync throws this type, and it carries the HTTP status that caused the
    /// failover.
    /// </summary>
    private sealed class ApiFailoverException : HttpRequestException
    {
        public ApiFailoverException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCodeValue = statusCode;
        }

        public HttpStatusCode StatusCodeValue { get; }
    }

    public void Dispose()
    {
        // The registry is disposed along with the client, so neither may be used after this call.
        _httpClient.Dispose();
        _endpointRegistry.Dispose();
    }
}
