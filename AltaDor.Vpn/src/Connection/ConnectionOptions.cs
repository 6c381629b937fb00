using AltaDor.Core.Models;

namespace AltaDor.Vpn.Connection;

/// <summary>
/// Only Server, tunnel and proxy flags and both ports are required; omitted lists stay null rather
/// than empty.
/// </summary>
public sealed record ConnectionOptions(
    ServerProfile Server,
    bool FullTunnelMode,
    bool EnableSystemProxy,
    int SocksPort,
    int HttpPort,
    string TrafficMode = "FULL_VPN",
    IReadOnlyList<string>? DohUrls = null,
    string SplitTunnelMode = "EXCLUDE",
    IReadOnlyList<string>? SplitTunnelApps = null,
    IReadOnlyList<SplitRouteRule>? SplitRouteRules = null);
