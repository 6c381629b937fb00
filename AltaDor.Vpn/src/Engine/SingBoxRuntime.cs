/*
 * Makes sure a sing-box executable of the required version sits in a per-user local application
 * data folder, and clears the temporary config file kept beside it. EnsureInstalledAsync checks a
 * version marker file, and when the marker is missing or holds another version it downloads the
 * matching release archive and extracts the executable. The marker is written only after a
 * successful extraction, so a failed or interrupted attempt is retried from scratch on the next
 * call. ExecutablePath and ConfigPath give other code the locations of the program and its config.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AltaDor.Core.Models;

namespace AltaDor.Vpn.Engine;

public static class SingBoxRuntime
{
    public const string RequiredStableVersion = "1.14.1";

    public static string RuntimeDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AltaDor",
        "Runtime");

    public static string ExecutablePath => Path.Combine(RuntimeDirectory, "sing-box.exe");
    public static string ConfigPath => Path.Combine(RuntimeDirectory, "sing-box-tun.json");
    private static string VersionMarkerPath => Path.Combine(RuntimeDirectory, "sing-box.version");

    public static async Task EnsureInstalledAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(RuntimeDirectory);
        // Network work is skipped only when the executable exists and the marker's trimmed text
        // matches RequiredStableVersion exactly.
        if (File.Exists(ExecutablePath) &&
            File.Exists(VersionMarkerPath) &&
            string.Equals(File.ReadAllText(VersionMarkerPath).Trim(), RequiredStableVersion, StringComparison.Ordinal))
        {
            return;
        }

        using HttpClient http = new()
        {
            Timeout = TimeSpan.FromMinutes(3),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);

        const string releaseApiUrl = $"https://api.github.com/repos/SagerNet/sing-box/releases/tags/v{RequiredStableVersion}";
        string releaseJson = await http.GetStringAsync(releaseApiUrl, cancellationToken);
        // Every process architecture other than 32-bit x86 selects the amd64 asset.
        string archTag = RuntimeInformation.ProcessArchitecture == Architecture.X86 ? "windows-386" : "windows-amd64";

        using JsonDocument document = JsonDocument.Parse(releaseJson);
        // Takes the first zip asset whose name holds the architecture tag and not the word legacy;
        // with no match FirstOrDefault yields a default JsonElement whose ValueKind is Undefined,
        // which the next check turns into an error.
        JsonElement asset = document.RootElement.GetProperty("assets")
            .EnumerateArray()
            .FirstOrDefault(item =>
            {
                string name = item.GetProperty("name").GetString() ?? string.Empty;
                return name.Contains(archTag, StringComparison.OrdinalIgnoreCase) &&
                       name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                       !name.Contains("legacy", StringComparison.OrdinalIgnoreCase);
            });
        if (asset.ValueKind == JsonValueKind.Undefined)
            throw new InvalidOperationException($"فایل لازم برای راه‌اندازی ارتباط ({archTag}) پیدا نشد.");

        string downloadUrl = asset.GetProperty("browser_download_url").GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(downloadUrl))
            throw new InvalidOperationException("امکان دریافت فایل لازم برای راه‌اندازی ارتباط وجود ندارد.");

        // ZipFile.OpenRead reads from a path, so the download is stored as a file in the runtime
        // folder first and deleted after extraction.
        string zipPath = Path.Combine(RuntimeDirectory, "sing-box.zip");
        await using (var responseStream = await http.GetStreamAsync(downloadUrl, cancellationToken))
        await using (var fileStream = File.Create(zipPath))
            await responseStream.CopyToAsync(fileStream, cancellationToken);

        using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
        {
            // Only the entry's file name is compared, so sing-box.exe is found at any folder depth
            // inside the archive.
            var entry = archive.Entries.FirstOrDefault(entry =>
                string.Equals(Path.GetFileName(entry.FullName), "sing-box.exe", StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                throw new FileNotFoundException("فایل اجرایی لازم داخل بسته دریافت‌شده پیدا نشد.");
            entry.ExtractToFile(ExecutablePath, overwrite: true);
        }
        File.Delete(zipPath);

        if (!File.Exists(ExecutablePath))
            throw new FileNotFoundException("فایل اجرایی لازم پس از آماده‌سازی پیدا نشد.", ExecutablePath);
        // Because the marker is written last, an exception at any earlier step leaves no matching
        // marker behind.
        File.WriteAllText(VersionMarkerPath, RequiredStableVersion);
    }

    public static void DeleteTemporaryConfig()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                // The text is cleared before deleting, so the content is already gone even if
                // Delete fails; every exception is swallowed, so this call never throws.
                File.WriteAllText(ConfigPath, string.Empty);
                File.Delete(ConfigPath);
            }
        }
        catch
        {
        }
    }
}
