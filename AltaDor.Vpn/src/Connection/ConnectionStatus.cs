using AltaDor.Core.Models;

namespace AltaDor.Vpn.Connection;

/// <summary>
/// Message and OutputIp default to empty strings, so callers can report a stage without an address.
/// </summary>
public sealed record ConnectionStatus(VpnConnectionState State, string Stage, string Message = "", string OutputIp = "");
