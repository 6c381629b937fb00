namespace AltaDor.Core.Api;

/// <summary>
/// The service's clock as the client sees it; ApiClient holds one per client.
/// </summary>
public sealed class ServerUtcClock
{
}
