using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AltaDor.ApiServer;
using AltaDor.Core.Api;
using AltaDor.Core.Models;
using AltaDor.Core.Security;

namespace AltaDor.Tests;

public sealed class ApiStandInFixture : IDisposable
{
    private readonly X509Certificate2 _trusted;

    public ApiStandInFixture()
    {
        _trusted = X509CertificateLoader.LoadCertificate(Server.Certificate.RawData);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(_trusted);
        PointClientAt(Server.Address);
    }

    public ApiStandIn Server { get; } = ApiStandIn.Start();

    /// <summary>
    /// Writes the endpoint registry's state so the client tries these endpoints, in order, and fetches no discovery.
    /// </summary>
    public void PointClientAt(params Uri[] endpoints)
    {
        // This is the real per-user folder, so running these tests replaces any endpoint state the
        // app kept there.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AltaDor");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "api-endpoints.json"), JsonSerializer.Serialize(new
        {
            DiscoveredEndpoints = endpoints.Select(endpoint => endpoint.AbsoluteUri),
            DohUrls = new[] { new Uri(Server.Address, "/dns-query").AbsoluteUri },
            DiscoveryCheckedAtUtc = DateTimeOffset.UtcNow
        }));
    }

    public void Dispose()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The same copy that was added is removed. Server is disposed last, and that also disposes
        // its certificate.
        store.Remove(_trusted);
        _trusted.Dispose();
        Server.Dispose();
    }
}

/// <summary>
/// xunit creates one ApiStandInFixture for the whole collection and runs that collection's tests
/// one after another, which keeps the shared counters predictable.
/// </summary>
[CollectionDefinition("ApiService")]
public sealed class ApiServiceCollection : ICollectionFixture<ApiStandInFixture>;

[Collection("ApiService")]
public class ApiServiceTests(ApiStandInFixture fixture)
{
    private readonly ApiStandIn _server = fixture.Server;

    private static ActivationRequest Activation(string code)
    {
        var device = DeviceManager.LoadOrCreate();
        return new ActivationRequest { Code = code, DeviceKey = device.DeviceKey, InstallationId = device.InstallationId, DeviceName = "desk" };
    }

    [Fact]
    public async Task UnknownCodeIsRefusedWithTheServersMessage()
    {
        using var client = new ApiClient();

        var result = await client.ActivateAsync(Activation("NOT-SOLD"));

        Assert.False(result.Success);
        Assert.Null(result.Token);
        Assert.Equal(ApiStandIn.UnknownCodeMessage, result.Message);
    }

    [Fact]
    public async Task RegisteredCodeActivatesAndItsTokenReadsStatusAndConfigs()
    {
        // Activation stamps ActivatedAt now, so expiry is just under 30 days away when status is
        // read. Info rounds that up with Ceiling, which is why RemainingDays is expected to be 30.
        _server.RegisterSubscription("PAID-1", 5_000_000, days: 30);
        using var client = new ApiClient();

        var activation = await client.ActivateAsync(Activation("PAID-1"));
        var status = await client.GetStatusAsync(activation.Token!);
        var configs = await client.GetConfigsAsync(activation.Token!);
        var refused = await client.GetStatusAsync("not-a-token");

        Assert.True(activation.Success);
        Assert.Equal(5_000_000, activation.Data?.Subscription?.TotalBytes);
        Assert.True(status.Success);
        Assert.Equal(30, status.Data?.Subscription?.RemainingDays);
        Assert.Equal(5_000_000, status.Data?.Subscription?.RemainingBytes);
        Assert.True(configs.Success);
        Assert.NotEmpty(configs.Data!.Configs);
        Assert.False(refused.Success);
        Assert.Equal("INVALID_TOKEN", refused.Error?.Code);
    }

    [Fact]
    public async Task TrafficIsCountedOnceAndReachingTheTotalExhaustsIt()
    {
        _server.RegisterSubscription("PAID-2", 1000);
        using var client = new ApiClient();
        var token = (await client.ActivateAsync(Activation("PAID-2"))).Token!;
        TrafficReportRequest Report(int sequence, long bytes) => new()
        {
            SessionId = "session-1", SequenceNumber = sequence, UploadBytes = bytes, DownloadBytes = bytes,
            StartedAt = "2025-01-01T10:00:00Z", ReportedAt = "2025-01-01T10:05:00Z"
        };

        // Trace against a 1000-byte total: the first report gives 400 used and 600 remaining. The
        // repeated session-1#1 is a duplicate and adds nothing. Report 2 adds 600, giving 1000
        // used and max(0, 0) = 0 remaining, which sets traffic_exhausted.
        var first = (await client.ReportTrafficAsync(token, Report(1, 200))).Data!;
        var repeated = (await client.ReportTrafficAsync(token, Report(1, 200))).Data!;
        var last = (await client.ReportTrafficAsync(token, Report(2, 300))).Data!;

        Assert.True(first is { Accepted: true, Duplicate: false, UsedBytes: 400, RemainingBytes: 600, TrafficExhausted: false });
        Assert.True(repeated is { Duplicate: true, UsedBytes: 400 });
        Assert.True(last is { UsedBytes: 1000, RemainingBytes: 0, TrafficExhausted: true });
        Assert.Equal(1000, (await client.GetStatusAsync(token)).Data?.Subscription?.UsedBytes);
    }

    [Fact]
    public async Task HeartbeatAndConnectionEventAreAccepted()
    {
        var device = DeviceManager.LoadOrCreate();
        var eventId = Guid.NewGuid();
        using var telemetry = new ClientTelemetryService();

        await telemetry.RegisterOrHeartbeatAsync("fa");
        await telemetry.ReportSuccessfulConnectionAsync("101", "VLESS", eventId);
        // The Single assertion below allows only the event from the previous call, so this report
        // with a blank code must leave nothing recorded. The protocol is expected to arrive
        // lowercased.
        await telemetry.ReportSuccessfulConnectionAsync(" ", "vless", Guid.NewGuid());

        Assert.Equal("fa", (string?)_server.Installations[device.InstallationId]["language"]);
        var recorded = Assert.Single(_server.ConnectionEvents);
        Assert.Equal(eventId.ToString("D"), recorded.Key);
        Assert.Equal("vless", (string?)recorded.Value["protocol"]);
        Assert.Equal(device.InstallationId, (string?)recorded.Value["installation_id"]);
    }

    [Fact]
    public async Task UpdateCheckParsesTheManifestAndTheDownloadVerifiesItsChecksum()
    {
        using var updates = new UpdateService();

        var info = await updates.CheckAsync();
        var path = await updates.DownloadInstallerAsync(info);
        // A checksum of 64 zeros is not expected to match the installer. The download must throw
        // and, per the last assertion, leave no file named after this version in the download
        // folder.
        var tampered = new UpdateInfo { Version = "2.1.0-tampered", Url = info.Url, Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadInstallerAsync(tampered));

        Assert.Equal("2.1.0", info.Version);
        Assert.Equal(["Faster server switching", "Fixed the tray menu language"], info.Changes);
        Assert.False(UpdateService.IsUpdateRequired(AppInfo.Version, info));
        Assert.Equal(File.ReadAllBytes(Path.Combine(ApiStandIn.Folder, "data", "AltaDor-Setup.exe")), File.ReadAllBytes(path));
        Assert.Equal(info.Size, new FileInfo(path).Length);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*tampered*"));
    }

    [Fact]
    public async Task CampaignsArriveAndIsActiveFollowsTheirWindow()
    {
        using var client = new ApiClient();

        var campaigns = (await client.GetWindowsCommerceAsync()).Data!.Campaigns;

        Assert.Equal([1, 2, 3], campaigns.Select(c => c.Id));
        var offer = campaigns[0];
        // Both window bounds are expected to be inclusive: active at StartsAt and at EndsAt,
        // inactive one second outside either.
        Assert.True(offer.IsActive(offer.StartsAt!.Value) && offer.IsActive(offer.EndsAt!.Value));
        Assert.False(offer.IsActive(offer.StartsAt.Value.AddSeconds(-1)) || offer.IsActive(offer.EndsAt.Value.AddSeconds(1)));
        Assert.True(campaigns[1].IsActive(DateTimeOffset.UtcNow));
        Assert.False(campaigns[2].IsActive(DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task EndpointAnswering404IsSkippedAndTheNextOneIsThenTriedFirst()
    {
        // retired/ has no route, so the first endpoint answers 404 and the counter rises by one.
        // The second client adds no further 404, which shows the working endpoint was moved to the
        // front.
        fixture.PointClientAt(new Uri(_server.Address, "retired/"), _server.Address);
        try
        {
            // The counter is shared with the whole collection, so only changes from this snapshot
            // are checked.
            var notFound = _server.NotFoundCount;
            using (var client = new ApiClient())
                Assert.True((await client.GetWindowsCommerceAsync()).Success);
            Assert.Equal(notFound + 1, _server.NotFoundCount);

            using (var client = new ApiClient())
                Assert.True((await client.GetWindowsCommerceAsync()).Success);
            Assert.Equal(notFound + 1, _server.NotFoundCount);
        }
        finally
        {
            // The single working endpoint is restored even when an assertion fails, since the
            // later tests rely on it.
            fixture.PointClientAt(_server.Address);
        }
    }
}
