namespace AltaDor.Vpn.Engine;

/// <summary>
/// OutputIp is the public address seen through the started engine; Message is shown to the user.
/// </summary>
public sealed record EngineStartResult(string OutputIp, EffectiveConnectionMode Mode, string Message);

public sealed record EngineSession(Guid Id, VpnEngineKind Kind, DateTime StartedAtUtc);
