/*
 * Drives one VPN connection through the VpnConnectionState values, with a single semaphore letting
 * only one connect, disconnect or automatic recovery run at a time. ConnectAsync starts the
 * engine, records an EngineSession and starts health monitoring. Engine exit events and failed
 * health reports call RecoverFromHealthFailureAsync, which restarts the engine with the stored
 * options. Each published status change goes through Publish, which sets State and raises
 * StatusChanged. Traffic rates and a diagnostics bundle are read from the running engine on
 * demand.
 */
using AltaDor.Vpn.Diagnostics;
using AltaDor.Vpn.Engine;
using AltaDor.Vpn.Tun;
using AltaDor.Core.Security;

namespace AltaDor.Vpn.Connection;

/// <summary>
/// States published through StatusChanged; Connecting is also used while an automatic recovery
/// restarts the engine.
/// </summary>
public enum VpnConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}

public sealed class ConnectionService : IAsyncDisposable
{
    private readonly IBelroroVpnEngine _engine;
    /// <summary>
    /// Binary semaphore held by connect, disconnect and recovery; each holder releases it in a
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly EngineHealthMonitor _healthMonitor = new();
    private readonly DiagnosticsCollector _diagnostics = new();
    /// <summary>
    /// Token source for the current engine start; on each connect or recovery the previous one is
    /// cancelled and disposed before being replaced.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Options from the last connect attempt, kept so recovery can restart the engine with the same
    /// settings.
    /// </summary>
    private ConnectionOptions? _options;
    private EngineSession? _session;
    /// <summary>
    /// Set by DisconnectAsync and DisposeAsync and cleared by ConnectAsync; while it is set, engine
    /// exits and health failures do not start recovery.
    /// </summary>
    private bool _intentionalStop;
    /// <summary>
    /// A 0 or 1 flag swapped atomically, so overlapping exit and health events start at most one
    /// recovery.
    /// </summary>
    private int _recoveryInProgress;

    public ConnectionService()
        : this(new SingBoxTunnelEngine())
    {
    }

    internal ConnectionService(IBelroroVpnEngine engine)
    {
        _engine = engine;
        _engine.Exited += (_, code) =>
        {
            // Exits caused by our own stop, or arriving after a disconnect has begun, are not
            // reported as errors; an exit while connected is recovered from, with the engine's
            // last log line as the reason.
            if (_intentionalStop || State is VpnConnectionState.Disconnected or VpnConnectionState.Disconnecting) return;
            var details = LastNonEmptyLine(_engine.RecentLog);
            // Falls back to the exit code when the log has no non-empty line; for example, code 1
            // gives "ExitCode: 1".
            if (string.IsNullOrWhiteSpace(details)) details = $"ExitCode: {code}";
            // An exit while Connecting or in Error is published as Error instead of being
            // recovered, because recovery requires the Connected state.
            if (State == VpnConnectionState.Connected)
                _ = RecoverFromHealthFailureAsync(details);
            else
                Publish(VpnConnectionState.Error, "هسته اتصال متوقف شد", details);
        };

        _healthMonitor.HealthChanged += (_, health) =>
        {
            // Recovery starts only when the monitor reports Failed and the engine has also stopped
            // running, so a Failed report while the engine still runs is ignored here.
            if (health.State == EngineHealthState.Failed &&
                !_engine.IsRunning &&
                !_intentionalStop &&
                State == VpnConnectionState.Connected)
                _ = RecoverFromHealthFailureAsync(health.Message);
        };
    }

    public VpnConnectionState State { get; private set; } = VpnConnectionState.Disconnected;
    public event EventHandler<ConnectionStatus>? StatusChanged;
    public bool IsRunning => _engine.IsRunning;
    public string XrayLog => _engine.RecentLog;
    public string TunLog => _engine.TunnelLog;
    public EngineSession? Session => _session;

    public async Task ConnectAsync(ConnectionOptions options, CancellationToken cancellationToken = default)
    {
        // The wait honours the caller's token, so a cancellation before the semaphore is acquired
        // throws without publishing any state.
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // A call from Disconnected or Error goes ahead; in every other state it returns
            // without doing anything.
            if (State is VpnConnectionState.Connected or VpnConnectionState.Connecting or VpnConnectionState.Disconnecting)
                return;

            _intentionalStop = false;
            _options = options;
            _operation?.Cancel();
            _operation?.Dispose();
            // Linked to the caller's token, so cancelling either that token or _operation aborts
            // StartAsync.
            _operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Publish(VpnConnectionState.Connecting, "آماده\u200Cسازی موتور اتصال");

            // Stops any leftover engine first; preserveState keeps State at Connecting instead of
            // passing through Disconnecting and Disconnected.
            await StopCoreAsync(preserveState: true);
            var start = await _engine.StartAsync(options, _operation.Token);
            // Only NativeTun maps to XrayTun; SystemProxy, DnsSecure and None all record
            // XraySystemProxy.
            _session = new EngineSession(Guid.NewGuid(),
                start.Mode == EffectiveConnectionMode.NativeTun
                    ? VpnEngineKind.XrayTun
                    : VpnEngineKind.XraySystemProxy,
                DateTime.UtcNow);
            // The monitor gets delegates for engine liveness and adapter status, a flag for
            // whether TUN mode is active, and both local proxy ports.
            _healthMonitor.Start(
                () => _engine.IsRunning,
                () => NativeTunWindowsManager.IsAdapterOperational(),
                start.Mode == EffectiveConnectionMode.NativeTun,
                options.SocksPort,
                options.HttpPort);

            var modeLabel = start.Mode == EffectiveConnectionMode.NativeTun ? "Full Tunnel متصل شد" :
                            start.Mode == EffectiveConnectionMode.DnsSecure ? "DNS Secure متصل شد" :
                            start.Mode == EffectiveConnectionMode.SystemProxy ? "System Proxy متصل شد" :
                            "متصل شد";

            Publish(VpnConnectionState.Connected, modeLabel, start.Message, start.OutputIp);
        }
        catch (OperationCanceledException)
        {
            // A cancelled start is fully torn down and ends in Disconnected, not Error.
            await StopCoreAsync(preserveState: false);
            Publish(VpnConnectionState.Disconnected, "اتصال لغو شد");
        }
        catch (Exception ex)
        {
            var shortMessage = GetUserFacingError(ex);
            await StopCoreAsync(preserveState: false);
            Publish(VpnConnectionState.Error, "خطای اتصال", shortMessage);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// The atomic flag drops overlapping triggers at once. The semaphore then waits out any connect
    /// or disconnect in progress, so State and _intentionalStop are checked again after acquiring
    /// it, since a disconnect may have finished in the meantime.
    /// </summary>
    private async Task RecoverFromHealthFailureAsync(string reason)
    {
        if (Interlocked.Exchange(ref _recoveryInProgress, 1) == 1)
            return;

        try
        {
            await _lifecycle.WaitAsync();
            try
            {
                if (_intentionalStop || State != VpnConnectionState.Connected || _options is null)
                    return;

                Publish(VpnConnectionState.Connecting, "بازیابی خودکار اتصال", reason);
                _healthMonitor.Stop();
                _operation?.Cancel();
                _operation?.Dispose();
                // This token source is not linked to any caller token, because recovery has no
                // caller.
                _operation = new CancellationTokenSource();
                // Stops the engine without changing State, which stays Connecting until the
                // restart succeeds or fails.
                await _engine.StopAsync();

                var start = await _engine.StartAsync(_options, _operation.Token);
                _session = new EngineSession(Guid.NewGuid(),
                    start.Mode == EffectiveConnectionMode.NativeTun
                        ? VpnEngineKind.XrayTun
                        : VpnEngineKind.XraySystemProxy,
                    DateTime.UtcNow);
                _healthMonitor.Start(
                    () => _engine.IsRunning,
                    () => NativeTunWindowsManager.IsAdapterOperational(),
                    start.Mode == EffectiveConnectionMode.NativeTun,
                    _options.SocksPort,
                    _options.HttpPort);
                Publish(VpnConnectionState.Connected, "اتصال بازیابی شد", start.Message, start.OutputIp);
            }
            catch (OperationCanceledException) when (_intentionalStop)
            {
            }
            catch (Exception ex)
            {
                // Cancellation during an intentional stop is ignored; any other failure, including
                // cancellation without an intentional stop, fully stops the engine and ends in
                // Error.
                await StopCoreAsync(preserveState: false);
                Publish(VpnConnectionState.Error, "بازیابی اتصال ناموفق بود", GetUserFacingError(ex));
            }
            finally
            {
                _lifecycle.Release();
            }
        }
        finally
        {
            // Cleared in the outer finally, early returns included, so a later failure can start
            // recovery again.
            Interlocked.Exchange(ref _recoveryInProgress, 0);
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // Disconnecting from Error goes ahead, which stops the engine and returns State to
            // Disconnected.
            if (State is VpnConnectionState.Disconnected or VpnConnectionState.Disconnecting) return;

            _intentionalStop = true;
            Publish(VpnConnectionState.Disconnecting, "در حال قطع اتصال");
            _operation?.Cancel();
            await StopCoreAsync(preserveState: false);
            Publish(VpnConnectionState.Disconnected, "اتصال قطع شد");
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public Task<TrafficSnapshot?> ReadTrafficAsync(
        long lastUpload,
        long lastDownload,
        DateTime lastSampleAt,
        CancellationToken cancellationToken = default)
    {
        // Rates are produced only in NativeTun mode while connected and running; every other case
        // returns null.
        if (State != VpnConnectionState.Connected || !_engine.IsRunning)
            return Task.FromResult<TrafficSnapshot?>(null);
        if (_engine.Mode != EffectiveConnectionMode.NativeTun)
            return Task.FromResult<TrafficSnapshot?>(null);

        var tun = TunTrafficReader.Read();
        if (tun is null) return Task.FromResult<TrafficSnapshot?>(null);

        // Elapsed time has a floor of 0.2 seconds. For example, a sent counter 1,000,000 bytes
        // above lastUpload after 2 seconds gives 500,000 bytes per second, and a counter below the
        // previous sample gives a rate of 0.
        var elapsed = Math.Max(0.2, (DateTime.UtcNow - lastSampleAt).TotalSeconds);
        return Task.FromResult<TrafficSnapshot?>(new TrafficSnapshot(
            tun.SentBytes,
            tun.ReceivedBytes,
            Math.Max(0, tun.SentBytes - lastUpload) / elapsed,
            Math.Max(0, tun.ReceivedBytes - lastDownload) / elapsed));
    }

    /// <summary>
    /// With preserveState false, State moves through Disconnecting to Disconnected without raising
    /// StatusChanged, so callers publish the final status themselves.
    /// </summary>
    private async Task StopCoreAsync(bool preserveState = false)
    {
        if (!preserveState)
            State = VpnConnectionState.Disconnecting;
        _healthMonitor.Stop();
        _session = null;
        await _engine.StopAsync();
        if (!preserveState)
            State = VpnConnectionState.Disconnected;
    }

    private static string GetUserFacingError(Exception ex)
    {
        // Keeps only the first non-empty line of the sanitised message, trimmed; the sanitiser
        // gets an English fallback text.
        var message = UserMessageSanitizer.Sanitize(ex.Message, "An error occurred. Please try again.")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?
            .Trim();

        if (string.IsNullOrWhiteSpace(message))
            return "اتصال برقرار نشد. گزارش اتصال را بررسی کنید.";

        // Longer messages keep 139 characters plus an ellipsis, so the result never exceeds 140
        // characters.
        return message.Length <= 140
            ? message
            : message[..139] + "…";
    }

    /// <summary>
    /// State is set before the event is raised, so handlers that read State see the new value;
    /// handlers run synchronously on the caller's thread.
    /// </summary>
    private void Publish(VpnConnectionState state, string stage, string message = "", string outputIp = "")
    {
        State = state;
        StatusChanged?.Invoke(this, new ConnectionStatus(state, stage, message, outputIp));
    }

    /// <summary>
    /// Runs ipconfig, the IPv4 route table and TCP netstat, then probes both local proxy ports, one
    /// step after another. The results go into a snapshot together with the current state, session
    /// id, engine status and both logs. Options are used only for the port numbers.
    /// </summary>
    public async Task<DiagnosticsBundleResult> CreateDiagnosticsBundleAsync(
        ConnectionOptions options,
        CancellationToken cancellationToken = default)
    {
        var ipconfig = await DiagnosticsCollector.RunCommandAsync("ipconfig", "/all", cancellationToken);
        var route = await DiagnosticsCollector.RunCommandAsync("route", "print -4", cancellationToken);
        var netstat = await DiagnosticsCollector.RunCommandAsync("netstat", "-ano -p tcp", cancellationToken);
        var socksPortOpen = await DiagnosticsCollector.CheckTcpPortAsync(options.SocksPort, cancellationToken);
        var httpPortOpen = await DiagnosticsCollector.CheckTcpPortAsync(options.HttpPort, cancellationToken);
        var snapshot = new DiagnosticsSnapshot(
            DateTime.UtcNow,
            State.ToString(),
            _session?.Id.ToString(),
            _engine.IsRunning ? "RUNNING" : "STOPPED",
            _engine.Mode.ToString(),
            socksPortOpen,
            httpPortOpen,
            XrayLog,
            TunLog,
            ipconfig,
            route,
            netstat);
        return await _diagnostics.CreateBundleAsync(snapshot, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // Marked as intentional first, so the engine exit caused by stopping does not start
        // recovery; the engine and monitor are disposed only after the stop completes.
        _intentionalStop = true;
        _operation?.Cancel();
        _operation?.Dispose();
        await StopCoreAsync(preserveState: false);
        await _engine.DisposeAsync();
        await _healthMonitor.DisposeAsync();
        _lifecycle.Dispose();
    }

    /// <summary>
    /// Returns an empty string when text is null or contains only line breaks.
    /// </summary>
    private static string LastNonEmptyLine(string text)
        => (text ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault() ?? string.Empty;
}
