// Stand-in for the VPN service's API, used for local runs and tests.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace AltaDor.ApiServer;

public sealed class ApiStandIn : IDisposable
{
    public const string UnknownCodeMessage = "Subscription code not found.";
    private static readonly JsonDocumentOptions DataOptions = new() { CommentHandling = JsonCommentHandling.Skip };
    private readonly ConcurrentDictionary<string, Subscription> _subscriptions = new();
    private readonly ConcurrentDictionary<string, Subscription> _tokens = new();
    private readonly WebApplication _app;
    private long _nextId;
    private int _notFound;

    private ApiStandIn(int port)
    {
        Certificate = LoadOrCreateCertificate();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = Folder, Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(Certificate)));
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        _app = builder.Build();
        _app.Use(async (context, next) =>
        {
            await next();
            if (context.Response.StatusCode == StatusCodes.Status404NotFound)
                Interlocked.Increment(ref _notFound);
        });

        var api = _app.MapGroup("/v2/ac");
        api.MapPost("/activate/", Activate);
        api.MapGet("/status/", (HttpRequest request) =>
            WithToken(request, s => Results.Ok(new { success = true, data = new { subscription = Info(s), valid = true } })));
        api.MapGet("/configs/", (HttpRequest request) => WithToken(request, _ => Results.Ok(new
        {
            success = true,
            data = new { source = "subscription", configs = ReadData("servers.json"), detected_operator = new { matched = false } }
        })));
        api.MapPost("/traffic/report/", (HttpRequest request, TrafficBody body) => WithToken(request, s => Report(s, body)));
        api.MapPost("/install/register/", (JsonObject body) => Record(Installations, body, "installation_id"));
        api.MapPost("/telemetry/connection/", (JsonObject body) => Record(ConnectionEvents, body, "event_id"));
        api.MapGet("/client/update/windows/", UpdateManifest);
        api.MapGet("/client/update/windows/{file}", (string file) => file == (string?)ReadData("update.json")!["file"]
            ? Results.File(DataPath(file), "application/octet-stream")
            : Results.NotFound());
        api.MapGet("/content/campaigns/", (string? platform) =>
        {
            var content = ReadData("campaigns.json")!.AsObject();
            var campaigns = content["campaigns"]!.AsArray()
                .Where(c => c!["platforms"] is not JsonArray platforms || platforms.Any(p => (string?)p == platform))
                .Select(c => c!.DeepClone());
            content["campaigns"] = new JsonArray([.. campaigns]);
            return Results.Ok(new { success = true, data = content });
        });
    }

    public static string Folder => Path.GetDirectoryName(typeof(ApiStandIn).Assembly.Location)!;
    public static string CertificatePath => Path.Combine(Folder, "standin-cert.pem");
    public X509Certificate2 Certificate { get; }
    public Uri Address { get; private set; } = null!;
    public int NotFoundCount => _notFound;
    public ConcurrentDictionary<string, JsonObject> Installations { get; } = new();
    public ConcurrentDictionary<string, JsonObject> ConnectionEvents { get; } = new();

    public static ApiStandIn Start(int port = 0)
    {
        var standIn = new ApiStandIn(port);
        standIn._app.StartAsync().GetAwaiter().GetResult();
        var address = standIn._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        standIn.Address = new Uri(address.TrimEnd('/') + "/v2/ac/");
        return standIn;
    }

    /// <summary>
    /// The only way a paid code comes to exist: the stand-in starts with none.
    /// </summary>
    public void RegisterSubscription(string code, long totalBytes, int days = 30) =>
        _subscriptions[code] = new Subscription(Interlocked.Increment(ref _nextId), totalBytes, days);

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    private IResult Activate(ActivateBody body)
    {
        if (string.IsNullOrWhiteSpace(body.DeviceKey) || string.IsNullOrWhiteSpace(body.InstallationId))
            return Fail("VALIDATION_ERROR", "device_key and installation_id are required.");
        if (!_subscriptions.TryGetValue(body.Code?.Trim() ?? "", out var subscription))
            return Fail("INVALID_CODE", UnknownCodeMessage);
        lock (subscription)
            subscription.ActivatedAt ??= DateTimeOffset.UtcNow;
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        _tokens[token] = subscription;
        return Results.Ok(new { success = true, message = "Activated.", token, data = new { subscription = Info(subscription) } });
    }

    private IResult WithToken(HttpRequest request, Func<Subscription, IResult> answer)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.TryGetValue(header[7..].Trim(), out var subscription)
            ? answer(subscription)
            : Fail("INVALID_TOKEN", "Invalid or expired token.");
    }

    private static IResult Report(Subscription subscription, TrafficBody body)
    {
        if (string.IsNullOrWhiteSpace(body.SessionId) || body.UploadBytes < 0 || body.DownloadBytes < 0)
            return Fail("VALIDATION_ERROR", "Invalid traffic report.");
        lock (subscription)
        {
            var duplicate = !subscription.Reports.Add($"{body.SessionId}#{body.SequenceNumber}");
            if (!duplicate)
                subscription.UsedBytes += body.UploadBytes + body.DownloadBytes;
            var remaining = subscription.RemainingBytes;
            return Results.Ok(new
            {
                success = true,
                data = new
                {
                    accepted = true, duplicate, used_bytes = subscription.UsedBytes, remaining_bytes = remaining,
                    traffic_exhausted = remaining == 0, subscription = Info(subscription)
                }
            });
        }
    }

    private static IResult Record(ConcurrentDictionary<string, JsonObject> records, JsonObject body, string key)
    {
        var id = (string?)body[key];
        if (string.IsNullOrWhiteSpace(id))
            return Fail("VALIDATION_ERROR", $"{key} is required.");
        var first = records.TryAdd(id, body);
        records[id] = body;
        return Results.Ok(new { success = true, data = new { first_seen = first } });
    }

    private static IResult UpdateManifest(HttpRequest request)
    {
        var manifest = ReadData("update.json")!.AsObject();
        var file = (string)manifest["file"]!;
        manifest.Remove("file");
        var bytes = File.ReadAllBytes(DataPath(file));
        manifest["url"] = $"https://{request.Host}/v2/ac/client/update/windows/{file}";
        manifest["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes));
        manifest["size"] = bytes.LongLength;
        return Results.Ok(new { success = true, data = manifest });
    }

    private static object Info(Subscription s)
    {
        var expires = s.ActivatedAt?.AddDays(s.Days);
        var left = expires - DateTimeOffset.UtcNow;
        return new
        {
            id = s.Id,
            title = $"{s.Days} days",
            source = "code",
            activated_at = s.ActivatedAt?.ToString("O"),
            activation_pending = s.ActivatedAt is null,
            expires_at = expires?.ToString("O"),
            remaining_days = left is null ? s.Days : Math.Max(0, (int)Math.Ceiling(left.Value.TotalDays)),
            total_bytes = s.TotalBytes,
            used_bytes = s.UsedBytes,
            remaining_bytes = s.RemainingBytes,
            status = left < TimeSpan.Zero ? "expired" : "active"
        };
    }

    private static IResult Fail(string code, string message) =>
        Results.Ok(new { success = false, message, error = new { code, request_id = Guid.NewGuid().ToString("N") } });

    private static string DataPath(string name) => Path.Combine(Folder, "data", name);

    private static JsonNode? ReadData(string name) => JsonNode.Parse(File.ReadAllText(DataPath(name)), documentOptions: DataOptions);

    private static X509Certificate2 LoadOrCreateCertificate()
    {
        var pfxPath = Path.Combine(Folder, "standin-cert.pfx");
        var certificate = File.Exists(pfxPath) ? X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null) : null;
        if (certificate is null || certificate.NotAfter < DateTime.Now.AddDays(1))
        {
            certificate?.Dispose();
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx));
            certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
        }

        File.WriteAllText(CertificatePath, certificate.ExportCertificatePem());
        return certificate;
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Certificate.Dispose();
    }

    private sealed record ActivateBody(string? Code, string? DeviceKey, string? InstallationId, string? DeviceName);

    private sealed record TrafficBody(string? SessionId, int SequenceNumber, long UploadBytes, long DownloadBytes);

    private sealed class Subscription(long id, long totalBytes, int days)
    {
        public long Id { get; } = id;
        public long TotalBytes { get; } = totalBytes;
        public int Days { get; } = days;
        public long UsedBytes { get; set; }
        public long RemainingBytes => Math.Max(0, TotalBytes - UsedBytes);
        public DateTimeOffset? ActivatedAt { get; set; }
        public HashSet<string> Reports { get; } = [];
    }
}
