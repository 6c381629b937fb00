namespace AltaDor.Vpn.Tun;

/// <summary>
/// Running byte totals of the TUN adapter since it came up.
/// </summary>
public sealed record TunTrafficSample(long SentBytes, long ReceivedBytes);

public static class TunTrafficReader
{
    /// <summary>
    /// Returns null while no TUN adapter is up.
    /// </summary>
    public static TunTrafficSample? Read()
    {
        var statistics = NativeTunWindowsManager.FindOperationalAdapter()?.GetIPStatistics();
        return statistics is null ? null : new TunTrafficSample(statistics.BytesSent, statistics.BytesReceived);
    }
}
