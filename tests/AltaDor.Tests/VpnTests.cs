/*
 * Tests the VPN layer from the connection service down to engine configs. TestEngine implements
 * the engine interface in memory, counting starts and letting a test kill it with or without an
 * Exited event, so ConnectionService's published state sequences, restart after a crash and
 * restart after a failed health check can be observed. The health monitor, the process managers
 * running small shell scripts, and the xray and sing-box config builders are tested directly
 * against real sockets, processes and parsed JSON.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AltaDor.Core.Models;
using AltaDor.Vpn.Connection;
using AltaDor.Vpn.Engine;
using AltaDor.Vpn.Runtime;
using AltaDor.Vpn.Xray;

namespace AltaDor.Tests;

internal sealed class TestEngine : IBelroroVpnEngine
{
    /// <summary>
    /// Volatile because the test thread changes it while the service may read it from other
    /// threads.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// A public field so Interlocked can increment it; the restart tests expect it to reach 2.
    /// </summary>
    public int Starts;
    public bool IsRunning => _running;
    public string RecentLog { get; set; } = "";
    public string TunnelLog => "";
    public EffectiveConnectionMode Mode { get; private set; }
    public event EventHandler<int>? Exited;

    public Task<EngineStartResult> StartAsync(ConnectionOptions options, CancellationToken cancellationToken = default)
    {
        Interlocked.Increment(ref Starts);
        _running = true;
        Mode = EffectiveConnectionMode.SystemProxy;
        return Task.FromResult(new EngineStartResult("127.0.0.1", Mode, "started"));
    }

    public Task StopAsync()
    {
        _running = false;
        Mode = EffectiveConnectionMode.None;
        return Task.CompletedTask;
    }

    /// <summary>The engine process vanishes; with raise, it reports its exit like a crash.</summary>
    public void Die(bool raise, int code = 0)
    {
        // Clearing the flag without the event leaves only the health check to notice the engine is
        // gone.
        _running = false;
        if (raise) Exited?.Invoke(this, code);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public class ConnectionServiceTests
{
    /// <summary>
    /// Binds port 0 so the OS assigns a free loopback port, reads it back, then releases it for the
    /// code under test.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Full tunnel and system proxy are off, and the two trailing port arguments each get their own
    /// free port.
    /// </summary>
    internal static ConnectionOptions Options() =>
        new(new ServerProfile { Host = "localhost" }, FullTunnelMode: false, EnableSystemProxy: false, FreePort(), FreePort());

    private static (ConnectionService Service, TestEngine Engine, ConcurrentQueue<ConnectionStatus> Statuses) Create()
    {
        var engine = new TestEngine();
        var service = new ConnectionService(engine);
        var statuses = new ConcurrentQueue<ConnectionStatus>();
        // StatusChanged can fire from restart work off the test thread, so statuses are queued
        // concurrently in arrival order.
        service.StatusChanged += (_, status) => statuses.Enqueue(status);
        return (service, engine, statuses);
    }

    private static VpnConnectionState[] States(ConcurrentQueue<ConnectionStatus> statuses) =>
        statuses.Select(s => s.State).ToArray();

    [Fact]
    public async Task ConnectPublishesConnectingThenConnectedWithOutputIpAndSession()
    {
        var (service, engine, statuses) = Create();
        await using var _ = service;

        await service.ConnectAsync(Options());

        // Exactly these two states, in order; with full tunnel off and the engine reporting
        // system-proxy mode, the session kind is expected to be XraySystemProxy.
        Assert.Equal([VpnConnectionState.Connecting, VpnConnectionState.Connected], States(statuses));
        Assert.Equal("127.0.0.1", statuses.Last().OutputIp);
        Assert.Equal(VpnEngineKind.XraySystemProxy, service.Session?.Kind);
        Assert.Equal(1, engine.Starts);
    }

    [Fact]
    public async Task EngineExitWhileConnectedRestartsItWithItsLastLogLineAsTheReason()
    {
        var (service, engine, statuses) = Create();
        await using var _ = service;
        await service.ConnectAsync(Options());
        // The trailing newline leaves an empty last line, so the expected reason shows blank lines
        // are skipped when taking the last log line.
        engine.RecentLog = "starting\nfailed to dial server\n";
        statuses.Clear();

        engine.Die(raise: true, code: 1);
        // Polls every 100 ms for up to about 5 s, since the restart runs asynchronously after
        // Exited.
        for (var i = 0; i < 50 && !statuses.Any(s => s.State == VpnConnectionState.Connected); i++)
            await Task.Delay(100);

        Assert.Equal([VpnConnectionState.Connecting, VpnConnectionState.Connected], States(statuses));
        // The reason travels on the Connecting status, the first one queued after the clear.
        Assert.Equal("failed to dial server", statuses.First().Message);
        Assert.Equal(2, engine.Starts);
    }

    [Fact]
    public async Task DisconnectPublishesDisconnectedAndIgnoresASecondCall()
    {
        var (service, engine, statuses) = Create();
        await using var _ = service;
        await service.ConnectAsync(Options());
        statuses.Clear();

        await service.DisconnectAsync();
        // The second call must publish nothing, so exactly one Disconnecting and one Disconnected
        // are expected.
        await service.DisconnectAsync();

        Assert.Equal([VpnConnectionState.Disconnecting, VpnConnectionState.Disconnected], States(statuses));
        Assert.False(engine.IsRunning);
        Assert.Null(service.Session);
    }

    [Fact]
    public async Task HealthFailureWithTheEngineGoneRestartsItOnce()
    {
        var (service, engine, statuses) = Create();
        await using var _ = service;
        await service.ConnectAsync(Options());
        statuses.Clear();

        // No Exited event here, so the restart can only come from the health check finding the
        // engine stopped; the wait allows up to 10 s.
        engine.Die(raise: false);
        for (var i = 0; i < 100 && !statuses.Any(s => s.State == VpnConnectionState.Connected); i++)
            await Task.Delay(100);

        Assert.Equal([VpnConnectionState.Connecting, VpnConnectionState.Connected], States(statuses));
        Assert.Equal(2, engine.Starts);
        Assert.True(service.IsRunning);
    }

    [Fact]
    public async Task DiagnosticsBundleHoldsTheSnapshotAndKeepsCommandErrors()
    {
        var (service, _, _) = Create();
        await using var __ = service;

        // Built without connecting, so the snapshot must describe a stopped engine and a closed
        // SOCKS port.
        var bundle = await service.CreateDiagnosticsBundleAsync(Options());

        Assert.True(File.Exists(Path.Combine(bundle.FolderPath, "snapshot.json")));
        using var zip = ZipFile.OpenRead(bundle.ZipPath);
        using var reader = new StreamReader(zip.GetEntry("snapshot.json")!.Open());
        var snapshot = JsonDocument.Parse(reader.ReadToEnd()).RootElement.GetProperty("Snapshot");
        Assert.Equal("Disconnected", snapshot.GetProperty("ConnectionState").GetString());
        Assert.Equal("STOPPED", snapshot.GetProperty("EngineStatus").GetString());
        Assert.False(snapshot.GetProperty("SocksPortOpen").GetBoolean());
        // Only the label is checked, so the entry must be present whether the command ran or its
        // error text was kept in its place.
        Assert.StartsWith("ipconfig /all: ", snapshot.GetProperty("IpConfig").GetString());
    }

    [Fact]
    public void EnsurePortsAvailableRefusesAListeningPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // One free port and one held by the listener; the error must name the busy one.
            var error = Assert.Throws<InvalidOperationException>(() => RuntimeProcessCleaner.EnsurePortsAvailable(FreePort(), port));
            Assert.Contains(port.ToString(), error.Message);
        }
        finally
        {
            listener.Stop();
        }
    }
}

public class EngineHealthMonitorTests
{
    /// <summary>
    /// Rows follow the check order: a stopped engine fails first, then a down TUN adapter fails
    /// only when native TUN is on, then a closed SOCKS port only degrades; the last row shows a
    /// down adapter is ignored without native TUN.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, true, EngineHealthState.Failed, "هسته ارتباط متوقف شده است.")]
    [InlineData(true, false, true, true, EngineHealthState.Failed, "هسته TUN متوقف شده است.")]
    [InlineData(true, true, true, false, EngineHealthState.Degraded, "پورت SOCKS پاسخ نمی\u200Cدهد.")]
    [InlineData(true, false, false, true, EngineHealthState.Healthy, "هسته اتصال سالم است.")]
    public async Task ReportsTheFirstProblemFound(bool running, bool adapterUp, bool nativeTun, bool socksListening, EngineHealthState state, string message)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener before the monitor starts leaves the port closed for the row where
        // SOCKS must not answer.
        if (!socksListening) listener.Stop();
        // TrySetResult keeps only the first report if HealthChanged fires again, and asynchronous
        // continuations keep the awaiting test off the monitor's callback.
        var reported = new TaskCompletionSource<EngineHealth>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var monitor = new EngineHealthMonitor();
        monitor.HealthChanged += (_, health) => reported.TrySetResult(health);

        // The same listener port goes in for both port arguments, and the running and adapter
        // callbacks return the row's fixed values.
        monitor.Start(() => running, () => adapterUp, nativeTun, port, port);
        var health = await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
        listener.Stop();

        Assert.Equal(new EngineHealth(state, message), health);
    }
}

public class EngineProcessTests
{
    /// <summary>
    /// Writes a /bin/sh script under the test root and makes it owner-executable so a manager can
    /// launch it as the engine binary.
    /// </summary>
    private static string Script(string name, string body)
    {
        var path = Path.Combine(TestEnvironment.Root, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OutputReachesTheLogAndExitedCarriesTheCode(bool xray)
    {
        // xray gets its config on stdin; sing-box gets the path of the file it was written to.
        var script = Script($"engine-{xray}", "echo \"args $*\"\nif [ -f \"$3\" ]; then cat \"$3\"; else cat; fi\nexit 3");
        using EngineProcessManager manager = xray ? new XrayManager() : new SingBoxManager();
        // The script echoes its arguments, prints the file named by its third argument if one
        // exists or else its stdin, then exits with 3, which Exited must deliver.
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.Exited += (_, code) => exited.TrySetResult(code);

        if (manager is XrayManager x) x.Start(script, "{\"config\":1}");
        else ((SingBoxManager)manager).Start(script, "{\"config\":1}");

        Assert.Equal(3, await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The echoed arguments show xray reading JSON from stdin and sing-box given the config
        // file path; the config text reaches the log either way.
        Assert.Contains(xray ? "args run -format=json -config=stdin:" : "args run -c " + SingBoxRuntime.ConfigPath, manager.RecentLog);
        Assert.Contains("{\"config\":1}", manager.RecentLog);
        Assert.False(manager.IsRunning);
        if (manager is SingBoxManager singBox)
        {
            // Removing the startup config must delete the file sing-box was pointed at.
            singBox.RemoveStartupConfigAfterReady();
            Assert.False(File.Exists(SingBoxRuntime.ConfigPath));
        }
    }

    [Fact]
    public async Task StopEndsARunningEngineWithoutRaisingExited()
    {
        using var xray = new XrayManager();
        var exitedRaised = false;
        xray.Exited += (_, _) => exitedRaised = true;
        // exec replaces the shell with sleep, so stopping the process ends the sleep itself.
        xray.Start(Script("engine-sleep", "exec sleep 30"), "{}");
        Assert.True(xray.IsRunning);

        xray.Stop();
        // The pause gives a late Exited event time to arrive before asserting that none was
        // raised.
        await Task.Delay(300);

        Assert.False(xray.IsRunning);
        Assert.False(exitedRaised);
    }
}

public class EngineConfigTests
{
    [Fact]
    public void XrayConfigListensOnLoopbackAndDialsThePreResolvedAddress()
    {
        var server = new ServerProfile
        {
            Host = "vpn.example.com",
            OutboundJson = """{"protocol":"vless","settings":{"vnext":[{"address":"vpn.example.com","port":443}]},"streamSettings":{"security":"tls","tlsSettings":{}}}""",
        };

        var root = JsonDocument.Parse(XrayConfigBuilder.Build(server, 10808, 10809, false, null, null, "127.0.0.1")).RootElement;

        var inbounds = root.GetProperty("inbounds").EnumerateArray()
            .Select(i => (i.GetProperty("protocol").GetString(), i.GetProperty("listen").GetString(), i.GetProperty("port").GetInt32()));
        Assert.Equal([("socks", "127.0.0.1", 10808), ("http", "127.0.0.1", 10809)], inbounds);
        var proxy = root.GetProperty("outbounds")[0];
        Assert.Equal("vless", proxy.GetProperty("protocol").GetString());
        // The dial address becomes the resolved IP while the TLS server name keeps the original
        // host, so the name check still uses vpn.example.com.
        Assert.Equal("127.0.0.1", proxy.GetProperty("settings").GetProperty("vnext")[0].GetProperty("address").GetString());
        Assert.Equal("vpn.example.com", proxy.GetProperty("streamSettings").GetProperty("tlsSettings").GetProperty("serverName").GetString());
        Assert.Equal("freedom", root.GetProperty("outbounds")[1].GetProperty("protocol").GetString());
    }

    [Fact]
    public void SingBoxRulesRouteDestinationsAndIncludedAppsAsSet()
    {
        var rules = new List<SplitRouteRule>
        {
            new() { Kind = "DOMAIN_SUFFIX", Value = ".example.org", Action = "VPN" },
            new() { Kind = "IP", Value = "10.1.2.3", Action = "DIRECT" },
            new() { Kind = "CIDR", Value = "10.9.0.0/16", Action = "DIRECT" },
        };

        // INCLUDE mode with one app path, no DNS servers, and rules for a domain suffix, a single
        // IP and a CIDR.
        var route = JsonDocument.Parse(SingBoxTunConfigBuilder.Build(10808, [], false, "INCLUDE", ["C:/Apps/browser.exe"], rules))
            .RootElement.GetProperty("route");

        // The first rule is left out, and whitespace is stripped so the raw JSON, property order
        // included, can be compared as text.
        var routed = route.GetProperty("rules").EnumerateArray().Skip(1)
            .Select(r => r.GetRawText().Replace(" ", "").Replace("\n", "").Replace("\r", "")).ToArray();
        // The leading dot is dropped, the single IP gains /32, VPN maps to xray-socks and DIRECT
        // to direct, and the included app is matched by file name only.
        Assert.Equal(
        [
            """{"action":"route","outbound":"xray-socks","domain_suffix":["example.org"]}""",
            """{"action":"route","outbound":"direct","ip_cidr":["10.1.2.3/32"]}""",
            """{"action":"route","outbound":"direct","ip_cidr":["10.9.0.0/16"]}""",
            """{"process_name":["browser.exe"],"action":"route","outbound":"xray-socks"}""",
        ], routed);
        Assert.Equal("direct", route.GetProperty("final").GetString());
    }

    [Fact]
    public void SingBoxDohServerWithoutAPathUsesTheDefaultQueryPath()
    {
        // Index 0 is not checked; the second server has no path and gets /dns-query, while the
        // third keeps /resolve.
        var servers = JsonDocument.Parse(SingBoxTunConfigBuilder.Build(10808, ["https://127.0.0.1", "https://127.0.0.1:8443/resolve"], false))
            .RootElement.GetProperty("dns").GetProperty("servers");

        Assert.Equal("/dns-query", servers[1].GetProperty("path").GetString());
        Assert.Equal("/resolve", servers[2].GetProperty("path").GetString());
    }
}
