using System.Net.NetworkInformation;

namespace AltaDor.Vpn.Tun;

public static class NativeTunWindowsManager
{
    /// <summary>
    /// The app's TUN adapter: named after the app or described as sing-box, and Up.
    /// </summary>
    public static NetworkInterface? FindOperationalAdapter() =>
        NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && (n.Name.Contains("AltaDor", StringComparison.OrdinalIgnoreCase) || n.Description.Contains("sing-box", StringComparison.OrdinalIgnoreCase)));

    public static bool IsAdapterOperational() => FindOperationalAdapter() is not null;
}
