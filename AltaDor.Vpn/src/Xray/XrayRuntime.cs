using System.IO.Compression;
using System.Runtime.InteropServices;
using AltaDor.Core.Models;
using AltaDor.Vpn.Engine;

namespace AltaDor.Vpn.Xray;

/// <summary>
/// Xray lives in the same runtime folder as sing-box and is fetched from its release on first use
/// or when the pinned version changes.
/// </summary>
public static class XrayRuntime
{
    public const string RequiredStableVersion = "25.12.2";

    public static string ExecutablePath => Path.Combine(SingBoxRuntime.RuntimeDirectory, "xray.exe");
    private static string VersionMarkerPath => Path.Combine(SingBoxRuntime.RuntimeDirectory, "xray.version");
    private static string LegacyPlaintextConfigPath => Path.Combine(SingBoxRuntime.RuntimeDirectory, "xray-config.json");

    public static async Task EnsureInstalledAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(SingBoxRuntime.RuntimeDirectory);
        if (File.Exists(ExecutablePath) &&
            File.Exists(VersionMarkerPath) &&
            string.Equals(File.ReadAllText(VersionMarkerPath).Trim(), RequiredStableVersion, StringComparison.Ordinal))
        {
            return;
        }

        using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(3) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        string asset = RuntimeInformation.ProcessArchitecture == Architecture.X86 ? "Xray-windows-32.zip" : "Xray-windows-64.zip";
        string zipPath = Path.Combine(SingBoxRuntime.RuntimeDirectory, "xray.zip");
        await using (var responseStream = await http.GetStreamAsync($"https://github.com/XTLS/Xray-core/releases/download/v{RequiredStableVersion}/{asset}", cancellationToken))
        await using (var fileStream = File.Create(zipPath))
            await responseStream.CopyToAsync(fileStream, cancellationToken);

        // The archive also carries the geoip/geosite data the routing rules read.
        ZipFile.ExtractToDirectory(zipPath, SingBoxRuntime.RuntimeDirectory, overwriteFiles: true);
        File.Delete(zipPath);

        if (!File.Exists(ExecutablePath))
            throw new FileNotFoundException("فایل اجرایی لازم پس از آماده‌سازی پیدا نشد.", ExecutablePath);
        File.WriteAllText(VersionMarkerPath, RequiredStableVersion);
    }

    /// <summary>
    /// Removes the config file older versions left on disk; xray now reads its config from stdin.
    /// </summary>
    public static void DeleteLegacyPlaintextConfig()
    {
        try
        {
            File.Delete(LegacyPlaintextConfigPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
