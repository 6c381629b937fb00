/*
 * Posts install registration and successful-connection events to the API, trying each base URI
 * from its own ApiEndpointRegistry in order. Both methods build a payload from
 * DeviceManager.LoadOrCreate and send it through Mg02Transport. The first success is recorded with
 * MarkSuccessful, so that endpoint is tried first next time. Statuses and exceptions that
 * ApiFailoverPolicy accepts move on to the next endpoint, while any other failure propagates
 * immediately. When every endpoint fails, the last recorded failure is thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AltaDor.Core.Models;
using AltaDor.Core.Security;

namespace AltaDor.Core.Api;

public sealed class ClientTelemetryService : IDisposable
{
    /// <summary>
    /// Uses the DoH-resolving handler, with a 15-second timeout per request.
    /// </summary>
    private readonly HttpClient _client = new(DnsBootstrap.CreateHandler())
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Each service owns a separate registry, which loads the cache file in its constructor and is
    /// disposed with this service.
    /// </summary>
    private readonly ApiEndpointRegistry _endpointRegistry = new();

    public ClientTelemetryService()
    {
        _client.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
    }

    /// <summary>
    /// Sends the same register request whether or not the device was seen before; the payload is
    /// built once and reused for every endpoint tried.
    /// </summary>
    public async Task RegisterOrHeartbeatAsync(string language, CancellationToken cancellationToken = default)
    {
        var device = DeviceManager.LoadOrCreate();
        var payload = new ClientInstallRequest
        {
            InstallationId = device.InstallationId,
            DeviceKey = device.DeviceKey,
            Platform = "windows",
            AppVersion = AppInfo.Version,
            OsVersion = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            DeviceName = Environment.MachineName,
            Language = language
        };

        var endpoints = await _endpointRegistry.GetEndpointsAsync(cancellationToken);
        Exception? lastFailure = null;
        foreach (var baseUri in endpoints)
        {
            try
            {
                using var response = await Mg02Transport.SendAsync(
                    _client,
                    baseUri,
                    HttpMethod.Post,
                    "install/register/",
                    payload: JsonSerializer.SerializeToUtf8Bytes(payload),
                    cancellationToken: cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    _endpointRegistry.MarkSuccessful(baseUri);
                    return;
                }

                // For a non-failover status such as 401, EnsureSuccessStatusCode throws an
                // HttpRequestException carrying that status. The catch filter then rejects it, so
                // it escapes the loop. A 503 falls through and the next endpoint is tried.
                if (!ApiFailoverPolicy.ShouldFailover(response.StatusCode))
                {
                    response.EnsureSuccessStatusCode();
                }

                lastFailure = new HttpRequestException($"Telemetry endpoint returned HTTP {(int)response.StatusCode}.");
            }
            catch (Exception exception) when (ApiFailoverPolicy.ShouldFailover(exception) && !cancellationToken.IsCancellationRequested)
            {
                lastFailure = exception;
            }
        }

        // lastFailure is null only when the endpoint list was empty.
        throw lastFailure ?? new HttpRequestException("تمام آدرس‌های API در دسترس نیستند.");
    }

    /// <summary>
    /// Blank serverId or protocol makes this a silent no-op. The caller-supplied eventId is sent in
    /// hyphenated "D" form, and the protocol is lowercased.
    /// </summary>
    public async Task ReportSuccessfulConnectionAsync(
        string serverId,
        string protocol,
        Guid eventId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(protocol))
        {
            return;
        }

        var device = DeviceManager.LoadOrCreate();
        // Anonymous type whose snake_case member names become the JSON keys as written.
        var payload = new
        {
            installation_id = device.InstallationId,
            event_id = eventId.ToString("D"),
            platform = "windows",
            app_version = AppInfo.Version,
            server_id = serverId,
            protocol = protocol.ToLowerInvariant()
        };

        var endpoints = await _endpointRegistry.GetEndpointsAsync(cancellationToken);
        Exception? lastFailure = null;
        foreach (var baseUri in endpoints)
        {
            try
            {
                using var response = await Mg02Transport.SendAsync(
                    _client,
                    baseUri,
                    HttpMethod.Post,
                    "telemetry/connection/",
                    payload: JsonSerializer.SerializeToUtf8Bytes(payload),
                    cancellationToken: cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    _endpointRegistry.MarkSuccessful(baseUri);
                    return;
                }

                if (!ApiFailoverPolicy.ShouldFailover(response.StatusCode))
                {
                    response.EnsureSuccessStatusCode();
                }

                lastFailure = new HttpRequestException($"Telemetry returned HTTP {(int)response.StatusCode}.");
            }
            catch (Exception exception) when (ApiFailoverPolicy.ShouldFailover(exception) && !cancellationToken.IsCancellationRequested)
            {
                lastFailure = exception;
            }
        }

        throw lastFailure ?? new HttpRequestException("No telemetry endpoint available.");
    }

    public void Dispose()
    {
        _client.Dispose();
        _endpointRegistry.Dispose();
    }
}
