/*
 * Builds an ordered list of HTTPS API base URIs whose path starts with /v2/ac/, drawn from three
 * sources: the last endpoint that answered, endpoints from a remote discovery JSON document, and a
 * built-in static list. Discovery results and the last good endpoint are persisted as JSON under
 * the local application data folder. That file is loaded in the constructor and rewritten after
 * each successful discovery parse and each MarkSuccessful call. Every public lookup first runs
 * RefreshDiscoveryAsync, which refetches at most once per TTL and leaves at least five minutes
 * between attempts. Discovered DoH URLs are pushed into DnsBootstrap, which the discovery client's
 * own handler also uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AltaDor.Core.Models;

namespace AltaDor.Core.Api;

public sealed class ApiEndpointRegistry : IDisposable
{
    private const string DiscoveryUrl = "https://discovery.example/v1/file.json";
    /// <summary>
    /// A cached discovery result counts as fresh for this long, but only while both cached lists
    /// are non-empty.
    /// </summary>
    private static readonly TimeSpan DiscoveryTtl = TimeSpan.FromHours(24);
    /// <summary>
    /// Always appended last in GetEndpointsAsync, so the list is never empty even if nothing was
    /// ever discovered or cached.
    /// </summary>
    public static readonly IReadOnlyList<string> StaticEndpoints =
    [
        "https://api1.example/v2/ac/",
        "https://api2.example/v2/ac/"
    ];
    /// <summary>
    /// Measured from the start of the last attempt, whatever its outcome, so a failing or empty
    /// discovery is not retried on every call.
    /// </summary>
    private static readonly TimeSpan FailedDiscoveryRetryDelay = TimeSpan.FromMinutes(5);

    private readonly string _statePath;
    private readonly HttpClient _discoveryClient;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Shared by LoadState, SaveState and discovery parsing; case-insensitive matching lets a JSON
    /// key "servers" bind to Servers.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };
    /// <summary>
    /// Mutated in place by RefreshDiscoveryAsync and MarkSuccessful; only the refresh path holds
    /// _refreshLock.
    /// </summary>
    private EndpointState _state;
    private bool _disposed;
    /// <summary>
    /// MinValue lets the first refresh pass the retry-delay check.
    /// </summary>
    private DateTimeOffset _lastDiscoveryAttemptUtc = DateTimeOffset.MinValue;

    public ApiEndpointRegistry()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AltaDor");
        Directory.CreateDirectory(folder);
        _statePath = Path.Combine(folder, "api-endpoints.json");
        // LoadState swallows I/O, access and JSON errors, so a missing or corrupt cache just
        // yields empty state.
        _state = LoadState();
        // Seeds DoH resolvers from the cache before any discovery request is made through the
        // handler below.
        DnsBootstrap.SetPanelResolvers(_state.DohUrls);
        _discoveryClient = new HttpClient(DnsBootstrap.CreateHandler())
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
        _discoveryClient.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
    }

    public async Task<IReadOnlyList<Uri>> GetEndpointsAsync(CancellationToken cancellationToken = default)
    {
        await RefreshDiscoveryAsync(cancellationToken);

        var ordered = new List<string>();
        if (!string.IsNullOrWhiteSpace(_state.LastGoodEndpoint))
        {
            ordered.Add(_state.LastGoodEndpoint);
        }

        ordered.AddRange(_state.DiscoveredEndpoints);
        ordered.AddRange(StaticEndpoints);

        // Re-normalizing here drops static or cached entries that are not HTTPS or lie outside
        // /v2/ac/.
        return ordered
            .Select(Normalize)
            .Where(value => value != null)
            .Select(value => value!)
            .DistinctBy(uri => uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }


    /// <summary>
    /// Re-applies the resolvers even when refresh was skipped, and returns a copy so callers cannot
    /// alter the cached list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetDohUrlsAsync(CancellationToken cancellationToken = default)
    {
        await RefreshDiscoveryAsync(cancellationToken);
        DnsBootstrap.SetPanelResolvers(_state.DohUrls);
        return _state.DohUrls.ToArray();
    }

    /// <summary>
    /// Normalizing with the same rules as GetEndpointsAsync makes the stored value match list
    /// entries, so dedupe puts it first next time; a URI that fails normalization is silently
    /// ignored.
    /// </summary>
    public void MarkSuccessful(Uri baseUri)
    {
        ThrowIfDisposed();
        var normalized = Normalize(baseUri.AbsoluteUri);
        if (normalized == null)
        {
            return;
        }

        _state.LastGoodEndpoint = normalized.AbsoluteUri;
        DnsBootstrap.SetPanelResolvers(_state.DohUrls);
        SaveState();
    }

    /// <summary>
    /// Compares only the host name, case-insensitively, against the current endpoint list; port and
    /// path are not considered, and the call may trigger a discovery fetch.
    /// </summary>
    public async Task<bool> IsTrustedHostAsync(string host, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var endpoints = await GetEndpointsAsync(cancellationToken);
        return endpoints.Any(endpoint => endpoint.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
    }

    private async Task RefreshDiscoveryAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // Fast path without the lock: cached data is used only when both lists are non-empty and
        // checked under 24 hours ago. If DohUrls is empty, a refetch is attempted even within the
        // TTL.
        if (_state.DiscoveredEndpoints.Count > 0
            && _state.DohUrls.Count > 0
            && DateTimeOffset.UtcNow - _state.DiscoveryCheckedAtUtc < DiscoveryTtl)
        {
            return;
        }

        if (DateTimeOffset.UtcNow - _lastDiscoveryAttemptUtc < FailedDiscoveryRetryDelay)
        {
            return;
        }

        // Both checks repeat under the lock because another caller may have refreshed or attempted
        // while this one waited.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            if (_state.DiscoveredEndpoints.Count > 0
                && _state.DohUrls.Count > 0
                && DateTimeOffset.UtcNow - _state.DiscoveryCheckedAtUtc < DiscoveryTtl)
            {
                return;
            }

            if (DateTimeOffset.UtcNow - _lastDiscoveryAttemptUtc < FailedDiscoveryRetryDelay)
            {
                return;
            }

            // Stamped before the request so timeouts, HTTP errors and bad JSON all start the
            // five-minute wait.
            _lastDiscoveryAttemptUtc = DateTimeOffset.UtcNow;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, DiscoveryUrl);
                request.Headers.Accept.ParseAdd("application/json");
                // Headers-only completion lets the body be streamed straight into the
                // deserializer.
                using var response = await _discoveryClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status keeps the previous cached state unchanged.
                    return;
                }

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                var discovery = await JsonSerializer.DeserializeAsync<ApiDiscoveryResponse>(stream, _jsonOptions, cancellationToken);
                if (discovery == null)
                {
                    return;
                }

                // Replaces the cached list with the three discovery arrays merged, normalized and
                // deduplicated; a response with no usable entries empties it.
                _state.DiscoveredEndpoints = discovery.All()
                    .Select(Normalize)
                    .Where(value => value != null)
                    .Select(value => value!.AbsoluteUri)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Only absolute HTTPS DoH URLs are kept.
                _state.DohUrls = discovery.DohUrls()
                    .Where(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Set only after a successful parse, so the TTL starts only from a real discovery
                // result.
                _state.DiscoveryCheckedAtUtc = DateTimeOffset.UtcNow;
                DnsBootstrap.SetPanelResolvers(_state.DohUrls);
                SaveState();
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Discovery timed out; cached and static endpoints remain usable.
            }
            catch (HttpRequestException)
            {
                // Discovery is an optimization. Static endpoints remain usable.
            }
            catch (JsonException)
            {
                // Do not let a malformed discovery file disconnect the client.
            }
            catch (IOException)
            {
                // Discovery persistence failures must not affect existing behavior.
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Returns fresh empty state when the file is missing, unreadable, invalid JSON or the literal
    /// null.
    /// </summary>
    private EndpointState LoadState()
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                return new EndpointState();
            }

            return JsonSerializer.Deserialize<EndpointState>(File.ReadAllText(_statePath), _jsonOptions) ?? new EndpointState();
        }
        catch (IOException)
        {
            return new EndpointState();
        }
        catch (UnauthorizedAccessException)
        {
            return new EndpointState();
        }
        catch (JsonException)
        {
            return new EndpointState();
        }
    }

    /// <summary>
    /// Writes a temporary file first and then moves it over the target, so the cache file is
    /// replaced whole rather than left partially written.
    /// </summary>
    private void SaveState()
    {
        try
        {
            var temp = _statePath + ".tmp";
            var json = JsonSerializer.Serialize(_state, _jsonOptions);
            File.WriteAllText(temp, json);
            File.Move(temp, _statePath, overwrite: true);
        }
        catch (IOException)
        {
            // Endpoint caching is best-effort.
        }
        catch (UnauthorizedAccessException)
        {
            // Endpoint caching is best-effort.
        }
    }

    private static Uri? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!Uri.TryCreate(value.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !uri.AbsolutePath.StartsWith("/v2/ac/", StringComparison.Ordinal))
        {
            return null;
        }

        return uri;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Idempotent. Afterwards the refresh path and MarkSuccessful throw ObjectDisposedException
    /// through ThrowIfDisposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _discoveryClient.Dispose();
        _refreshLock.Dispose();
    }

    /// <summary>
    /// Persisted cache shape; property names are written as declared and read back
    /// case-insensitively.
    /// </summary>
    private sealed class EndpointState
    {
        public string? LastGoodEndpoint { get; set; }
        public DateTimeOffset DiscoveryCheckedAtUtc { get; set; }
        public List<string> DiscoveredEndpoints { get; set; } = [];
        public List<string> DohUrls { get; set; } = [];
    }

    /// <summary>
    /// Accepts endpoints under any of three keys; doh_url is a JsonElement so it may be either a
    /// single string or an array.
    /// </summary>
    private sealed class ApiDiscoveryResponse
    {
        public List<string> Servers { get; set; } = [];
        public List<string> Apis { get; set; } = [];

        [JsonPropertyName("api_servers")]
        public List<string> ApiServers { get; set; } = [];

        [JsonPropertyName("doh_url")]
        public JsonElement DohUrl { get; set; }

        public IEnumerable<string> All() => Servers.Concat(Apis).Concat(ApiServers);

        public IEnumerable<string> DohUrls()
        {
            if (DohUrl.ValueKind == JsonValueKind.String)
            {
                var value = DohUrl.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    yield return value;
                }

                yield break;
            }

            if (DohUrl.ValueKind != JsonValueKind.Array)
            {
                yield break;
            }

            foreach (var item in DohUrl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var value = item.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    yield return value;
                }
            }
        }
    }
}
