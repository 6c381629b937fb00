/*
 * Holds the user's settings as plain settable properties whose initializers supply first-run
 * defaults, such as SOCKS port 10808, HTTP port 10809, full-tunnel mode and a dark theme. Modes
 * and route rules are stored as strings, and SplitRouteRule formats each rule as one display line.
 */
namespace AltaDor.Core.Models;

public sealed class AppSettings
{
    public bool EnableSystemProxy { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool AutoConnect { get; set; }
    public bool MinimizeToTray { get; set; }
    public bool CloseToTray { get; set; }
    public bool SmartLocation { get; set; }
    public bool FullTunnelMode { get; set; } = true;
    public int SocksPort { get; set; } = 10808;
    public int HttpPort { get; set; } = 10809;
    public string Language { get; set; } = "en";
    public string Theme { get; set; } = "dark";
    public string TrafficMode { get; set; } = "FULL_VPN";
    public string SplitTunnelMode { get; set; } = "EXCLUDE";
    public List<string> SplitTunnelApps { get; set; } = [];
    public List<SplitRouteRule> SplitRouteRules { get; set; } = [];
    public List<string> FavoriteServerIds { get; set; } = [];
    /// <summary>
    /// LastUpdatedUtc and QuotaLockExpiresAt are kept as strings, and nothing here parses them.
    /// </summary>
    public string LastUpdatedUtc { get; set; } = "";
    public string SelectedServerId { get; set; } = "";
    public string SelectedServerName { get; set; } = "";
    public string SelectedServerCountryCode { get; set; } = "";
    public bool QuotaExhaustedLock { get; set; }
    public long QuotaLockSubscriptionId { get; set; }
    public long QuotaLockTotalBytes { get; set; }
    public string QuotaLockExpiresAt { get; set; } = "";
}

public sealed class SplitRouteRule
{
    public string Kind { get; set; } = "DOMAIN";
    public string Value { get; set; } = "";
    public string Action { get; set; } = "VPN";
    public string Description { get; set; } = "";

    /// <summary>
    /// Only an Action of exactly "DIRECT" shows as Direct, because the check is case-sensitive. For
    /// example, "direct" or "VPN" both show as VPN.
    /// </summary>
    public override string ToString() => $"{Value}   |   {Description}   |   {(Action == "DIRECT" ? "Direct" : "VPN")}";
}
