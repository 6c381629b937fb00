using System.Diagnostics;
using System.Net.NetworkInformation;
using AltaDor.Vpn.Engine;
using AltaDor.Vpn.Xray;

namespace AltaDor.Vpn.Runtime;

public static class RuntimeProcessCleaner
{
    /// <summary>
    /// Ends engine processes left running from the runtime folder, for example after a crash;
    /// processes of the same name elsewhere are not touched.
    /// </summary>
    public static void StopOwnedProcesses()
    {
        var runtimeDirectory = Path.GetFullPath(SingBoxRuntime.RuntimeDirectory) + Path.DirectorySeparatorChar;
        foreach (var executable in new[] { XrayRuntime.ExecutablePath, SingBoxRuntime.ExecutablePath })
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            {
                using (process)
                {
                    try
                    {
                        if (process.MainModule?.FileName?.StartsWith(runtimeDirectory, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            process.Kill(entireProcessTree: true);
                            process.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Throws when something already listens on either port, since the engine could not bind it.
    /// </summary>
    public static void EnsurePortsAvailable(int socksPort, int httpPort)
    {
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        foreach (var port in new[] { socksPort, httpPort })
        {
            if (listeners.Any(endpoint => endpoint.Port == port))
                throw new InvalidOperationException($"پورت محلی {port} در اختیار برنامه دیگری است. پورت را در تنظیمات تغییر دهید.");
        }
    }
}
