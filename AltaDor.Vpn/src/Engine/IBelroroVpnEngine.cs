/*
 * Defines the engine contract the connection service depends on: starting and stopping, running
 * status, recent and tunnel logs, the effective mode, and an exit event.
 */
namespace AltaDor.Vpn.Engine;

public enum VpnEngineKind
{
    XrayTun,
    XraySystemProxy
}

public enum EffectiveConnectionMode
{
    None,
    NativeTun,
    SystemProxy,
    DnsSecure
}

public enum EngineHealthState
{
    Starting,
    Healthy,
    Degraded,
    Stopped,
    Failed
}

public interface IBelroroVpnEngine : IAsyncDisposable
{
    bool IsRunning { get; }
    string RecentLog { get; }
    string TunnelLog { get; }
    EffectiveConnectionMode Mode { get; }
    /// <summary>
    /// Raised with an integer exit code; the connection service treats it as unexpected unless a
    /// stop was requested.
    /// </summary>
    event EventHandler<int>? Exited;
    Task<EngineStartResult> StartAsync(Connection.ConnectionOptions options, CancellationToken cancellationToken = default);
    Task StopAsync();
}
