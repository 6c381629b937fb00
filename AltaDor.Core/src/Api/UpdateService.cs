/*
 * Checks for a client update, then downloads and launches its installer. CheckAsync tries each
 * base address from the endpoint registry in turn, with an 8-second limit per endpoint. It
 * leniently parses the first usable JSON reply into an UpdateInfo and records which endpoint
 * worked. DownloadInstallerAsync takes that UpdateInfo and picks the entry for the current
 * architecture. It streams the file over HTTPS into a uniquely named .part file under local
 * application data, checks size and SHA-256, and only then renames it to the final installer path.
 * RunInstallerAfterExit writes a self-deleting batch script that waits for a process to end before
 * starting that installer; one HttpClient and one registry serve all calls and are released
 * together by Dispose.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AltaDor.Core.Models;

namespace AltaDor.Core.Api;

public sealed class UpdateService : IDisposable
{
    public const string UpdateManifestUrl = "https://updates.example/v2/ac/client/update/windows/";
    /// <summary>
    /// Limit for one endpoint attempt in CheckAsync; when it elapses only that attempt's linked
    /// token is cancelled, so the caller's own token stays uncancelled.
    /// </summary>
    private static readonly TimeSpan UpdateCheckEndpointTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The five-minute overall timeout matters mostly for installer downloads; update checks are
    /// cut shorter by the linked per-endpoint token.
    /// </summary>
    private readonly HttpClient _httpClient = new(DnsBootstrap.CreateHandler())
    {
        Timeout = TimeSpan.FromMinutes(5)
    };
    private readonly ApiEndpointRegistry _endpointRegistry = new();

    public UpdateService()
    {
        // Every request from this client, whether a check or a download, carries the app's user
        // agent.
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
    }

    public async Task<UpdateInfo> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Endpoints are tried strictly in the order the registry returns them.
        IReadOnlyList<Uri> endpoints = await _endpointRegistry.GetEndpointsAsync(cancellationToken);
        // Keeps the most recent failure so the final exception can carry it as its inner
        // exception.
        Exception? lastError = null;

        foreach (Uri baseUri in endpoints)
        {
            try
            {
                using CancellationTokenSource endpointTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked token is cancelled by the caller or after 8 seconds, whichever comes
                // first; it is disposed at the end of each iteration.
                endpointTimeout.CancelAfter(UpdateCheckEndpointTimeout);
                using HttpResponseMessage response = await Mg02Transport.SendAsync(
                    _httpClient,
                    baseUri,
                    HttpMethod.Get,
                    "client/update/windows/",
                    serviceToken: null,
                    payload: null,
                    endpointTimeout.Token);
                // A failing status that the policy accepts is recorded and the next endpoint is
                // tried; any other failing status reaches EnsureSuccessStatusCode, which throws.
                if (!response.IsSuccessStatusCode && ApiFailoverPolicy.ShouldFailover(response.StatusCode))
                {
                    lastError = new HttpRequestException($"Update endpoint returned HTTP {(int)response.StatusCode}.");
                    continue;
                }
                response.EnsureSuccessStatusCode();
                // The body is read and parsed under the same per-endpoint token, so a slow body
                // also counts against the 8 seconds.
                await using Stream stream = await response.Content.ReadAsStreamAsync(endpointTimeout.Token);
                using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: endpointTimeout.Token);
                UpdateInfo info = ParseUpdateInfo(document.RootElement);
                // The endpoint is marked successful only after parsing succeeds; a parse error
                // leaves the registry untouched.
                _endpointRegistry.MarkSuccessful(baseUri);
                return info;
            }
            catch (Exception exception) when (ApiFailoverPolicy.ShouldFailover(exception)
                                              && !cancellationToken.IsCancellationRequested)
            {
                // Reached only for exceptions the policy accepts while the caller has not
                // cancelled; caller cancellation and other exceptions leave the loop unchanged.
                lastError = exception;
            }
        }

        // Reached when every endpoint failed over, or when the list was empty, in which case the
        // inner exception is null; the message is user-facing localized text.
        throw new HttpRequestException("بررسی بروزرسانی انجام نشد. لطفاً اتصال اینترنت را بررسی کرده و دوباره تلاش کنید.", lastError);
    }

    private static UpdateInfo ParseUpdateInfo(JsonElement root)
    {
        // Accepts a bare reply or one wrapped under "data", "update" or "result"; the first such
        // key holding an object wins and only one level is unwrapped, so
        // {"data":{"version":"2.1"}} is read as {"version":"2.1"}.
        foreach (string wrapper in new[] { "data", "update", "result" })
        {
            if (TryGetProperty(root, wrapper, out JsonElement nested) && nested.ValueKind == JsonValueKind.Object)
            {
                root = nested;
                break;
            }
        }

        // Each field lists alternative key names tried in order, matched case-insensitively, and
        // the first present key with a usable value wins.
        string version = GetString(root, "version", "latest_version", "latestVersion");
        if (string.IsNullOrWhiteSpace(version))
        {
            // Version is the only required field; every other field falls back to an empty string,
            // false or 0.
            throw new InvalidOperationException("Invalid update response: version is missing.");
        }

        return new UpdateInfo
        {
            Version = version.Trim(),
            Minimum = GetString(root, "minimum", "minimum_version", "minimumVersion", "min_version"),
            Mandatory = GetBoolean(root, "mandatory", "force", "forced", "required"),
            Url = GetString(root, "url", "download_url", "downloadUrl", "installer_url"),
            Sha256 = NormalizeChecksum(GetString(root, "sha256", "checksum", "hash")),
            Size = GetInt64(root, "size", "file_size", "fileSize"),
            Changes = GetChanges(root)
        };
    }

    private static List<string> GetChanges(JsonElement root)
    {
        // A key that is present but yields no lines (null, number, empty array) does not stop the
        // search, so "notes" is still used after an empty "changes".
        foreach (string name in new[] { "changes", "changelog", "change_log", "release_notes", "releaseNotes", "notes", "description" })
        {
            if (!TryGetProperty(root, name, out JsonElement value))
            {
                continue;
            }

            List<string> result = new();
            if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        AddLines(result, item.GetString());
                    }
                    else if (item.ValueKind == JsonValueKind.Object)
                    {
                        // Object items contribute their first text-like field; other item kinds
                        // are ignored.
                        AddLines(result, GetString(item, "text", "title", "description", "change"));
                    }
                }
            }
            else if (value.ValueKind == JsonValueKind.String)
            {
                AddLines(result, value.GetString());
            }

            if (result.Count > 0)
            {
                // Duplicates are dropped with exact, case-sensitive comparison, keeping
                // first-occurrence order.
                return result.Distinct(StringComparer.Ordinal).ToList();
            }
        }

        return new List<string>();
    }

    private static void AddLines(List<string> target, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Carriage returns are removed first so CRLF and LF text split the same way.
        foreach (string line in text.Replace("\r", "", StringComparison.Ordinal).Split('\n'))
        {
            // Strips leading bullet or dash marks between trims, so "  - Fixed login " becomes
            // "Fixed login"; a line of only bullets ends up empty and is skipped.
            string clean = line.Trim().TrimStart('•', '-', '*', '–', '—').Trim();
            if (!string.IsNullOrWhiteSpace(clean))
            {
                target.Add(clean);
            }
        }
    }

    /// <summary>
    /// Linear, case-insensitive scan returning the first match in document order; a non-object root
    /// never matches.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Numbers and booleans come back as their JSON text (5 gives "5", true gives "true"); null,
    /// arrays and objects are skipped and the next name is tried.
    /// </summary>
    private static string GetString(JsonElement root, params string[] names)
    {
        foreach (string name in names)
        {
            if (TryGetProperty(root, name, out JsonElement value))
            {
                if (value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString() ?? "";
                }
                if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                {
                    return value.ToString();
                }
            }
        }
        return "";
    }

    private static bool GetBoolean(JsonElement root, params string[] names)
    {
        // Only "true" or "yes" in any case, or "1", count as true; a missing key is false. The
        // first usable name decides, so "mandatory":false wins even if "force" is true.
        string value = GetString(root, names).Trim();
        return value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || value == "1";
    }

    private static long GetInt64(JsonElement root, params string[] names)
    {
        foreach (string name in names)
        {
            if (TryGetProperty(root, name, out JsonElement value))
            {
                // A number with a fraction or outside the long range fails TryGetInt64 and the
                // next name is tried.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number))
                {
                    return number;
                }
                if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number))
                {
                    return number;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Keeps the text after the last colon and removes spaces, so " sha256: ab cd " gives "abcd";
    /// letter case is left to the comparison later.
    /// </summary>
    private static string NormalizeChecksum(string checksum)
    {
        checksum = checksum.Trim();
        int colon = checksum.LastIndexOf(':');
        if (colon >= 0)
        {
            checksum = checksum[(colon + 1)..];
        }
        return checksum.Replace(" ", "", StringComparison.Ordinal).Trim();
    }

    public async Task<string> DownloadInstallerAsync(
        UpdateInfo info,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // URL, checksum and size come from the architecture-specific entry, not read here from the
        // top-level fields.
        UpdateArchInfo selected = info.ResolveForCurrentArchitecture();
        // Relative URLs and any scheme other than https are rejected before anything touches disk.
        if (!Uri.TryCreate(selected.Url, UriKind.Absolute, out Uri? url) || url.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("The update URL must use HTTPS.");
        }

        // An optional update may download without a checksum; a mandatory one may not.
        if (info.Mandatory && string.IsNullOrWhiteSpace(selected.Sha256))
        {
            throw new InvalidOperationException("A mandatory update must include a SHA-256 checksum.");
        }

        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AltaDor", "Updates");
        Directory.CreateDirectory(directory);
        // Deletes .part files last written over a day ago; newer ones are kept, so a parallel
        // download is not disturbed.
        CleanupStaleDownloads(directory);

        // Characters invalid in file names become '_', so version "2.0/beta" gives
        // "AltaDor-2.0_beta-Setup.exe".
        string safeVersion = string.Concat(info.Version.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        string target = Path.Combine(directory, $"AltaDor-{safeVersion}-Setup.exe");
        // The random suffix makes each attempt's partial file unique, which lets
        // FileMode.CreateNew succeed.
        string temporary = target + $".{Guid.NewGuid():N}.part";

        try
        {
            using HttpResponseMessage response = await GetInstallerResponseAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            // The declared Content-Length is preferred, then the manifest size; if both are
            // missing, total is 0 and percentage progress is not reported. The cap is 524,288,000
            // bytes.
            long total = response.Content.Headers.ContentLength ?? selected.Size;
            if (total > 500L * 1024 * 1024)
            {
                throw new InvalidDataException("The update package is too large.");
            }

            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (FileStream destination = new(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                byte[] buffer = new byte[128 * 1024];
                long received = 0;
                while (true)
                {
                    int read = await source.ReadAsync(buffer, cancellationToken);
                    if (read <= 0)
                    {
                        break;
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // Checked while streaming as well, since a missing or understated
                    // Content-Length passes the earlier check.
                    if (received > 500L * 1024 * 1024)
                    {
                        throw new InvalidDataException("The update package exceeded the size limit.");
                    }
                    if (total > 0)
                    {
                        // For example, 50 MiB received of 200 MiB reports 25; the value can pass
                        // 100 if more arrives than declared.
                        progress?.Report(received * 100d / total);
                    }
                }
                // Flushed and closed before the hashing pass reopens the same file.
                await destination.FlushAsync(cancellationToken);
            }

            if (!string.IsNullOrWhiteSpace(selected.Sha256))
            {
                await using FileStream computed = new(temporary, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                string expected = selected.Sha256.Trim().ToLowerInvariant();
                // Both hex strings are lower-cased and the comparison ignores case too.
                string actual = Convert.ToHexString(await SHA256.HashDataAsync(computed, cancellationToken)).ToLowerInvariant();
                if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    WriteUpdateDebugLog($"VERIFY FAILED CHECKSUM{Environment.NewLine}File: {temporary}{Environment.NewLine}Expected: {expected}{Environment.NewLine}Actual: {actual}{Environment.NewLine}");
                    throw new InvalidOperationException("The update checksum is invalid.");
                }
                WriteUpdateDebugLog($"VERIFY SUCCESS{Environment.NewLine}File: {temporary}{Environment.NewLine}SHA256: {actual}{Environment.NewLine}");
            }

            // The installer appears at the target path only after every check passed; an existing
            // file for the same version is replaced.
            File.Move(temporary, target, overwrite: true);
            progress?.Report(100);
            return target;
        }
        catch
        {
            // Any failure, including cancellation or a checksum mismatch, removes the partial file
            // before rethrowing.
            TryDelete(temporary);
            throw;
        }
    }

    /// <summary>
    /// Follows up to five redirects by hand, each hop required to be https without user info.
    /// ResponseHeadersRead returns once headers arrive so the body can be streamed. The caller owns
    /// and disposes the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> GetInstallerResponseAsync(Uri url, CancellationToken cancellationToken)
    {
        for (int redirects = 0; redirects <= 5; redirects++)
        {
            HttpResponseMessage response = await _httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther
                or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                Uri? redirected = response.Headers.Location;
                // Each redirect response is disposed once its Location is read; only the final
                // response is returned.
                response.Dispose();
                if (redirects == 5 || redirected is null)
                {
                    throw new InvalidOperationException("Too many update download redirects.");
                }
                // A relative Location is resolved against the current URL.
                url = redirected.IsAbsoluteUri ? redirected : new Uri(url, redirected);
                if (url.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(url.UserInfo))
                {
                    throw new InvalidOperationException("Update redirects must use HTTPS.");
                }
                continue;
            }
            return response;
        }
        throw new InvalidOperationException("Too many update download redirects.");
    }

    private static void CleanupStaleDownloads(string directory)
    {
        try
        {
            // Errors on one file or on listing the directory are swallowed, so cleanup never stops
            // a download.
            foreach (string file in Directory.EnumerateFiles(directory, "*.part"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1))
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any error here is ignored so the download's original exception is the one that propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    public static bool IsNewer(string current, string candidate)
    {
        Version Parse(string value)
        {
            return Version.TryParse(value.Split('-')[0], out Version? version)
                ? version
                : new Version(0, 0, 0, 0);
        }
        return Parse(candidate) > Parse(current);
    }

    public static bool IsUpdateRequired(string current, UpdateInfo info)
    {
        // For example, current 1.4 with minimum 1.5 is required even when not mandatory; a
        // mandatory update is required only if its version is newer.
        return (!string.IsNullOrWhiteSpace(info.Minimum) && IsNewer(current, info.Minimum))
               || (info.Mandatory && IsNewer(current, info.Version));
    }

    /// <summary>
    /// Returns as soon as the hidden script starts and does not wait for the process to end.
    /// </summary>
    public static void RunInstallerAfterExit(string path, int processId)
    {
        // Wraps a value in double quotes, doubling any quote inside it.
        static string QuoteCmd(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new FileNotFoundException("The downloaded update installer was not found.", path);
        }

        string? directory = Path.GetDirectoryName(path);
        if (directory is null)
        {
            throw new InvalidOperationException("The update directory could not be resolved.");
        }

        Directory.CreateDirectory(directory);
        string helper = Path.Combine(directory, $"install-after-exit-{Guid.NewGuid():N}.cmd");
        // Each second tasklist is filtered to the PID and piped to find; errorlevel 0 means the
        // process is still listed, so the script loops. Then it waits one more second, starts the
        // installer with its switches, and deletes its own file.
        string script = string.Join(Environment.NewLine,
        [
            "@echo off",
            "setlocal",
            $":wait_{processId}",
            $"tasklist /FI \"PID eq {processId}\" 2>NUL | find \"{processId}\" >NUL",
            $"if not errorlevel 1 (timeout /t 1 /nobreak >NUL & goto wait_{processId})",
            "timeout /t 1 /nobreak >NUL",
            "start \"\" " + QuoteCmd(path) +
            " /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /RESTARTAPPLICATIONS /SUPPRESSMSGBOXES",
            "(goto) 2>nul & del \"%~f0\""
        ]);
        // UTF-8 without a byte order mark, since cmd would read a BOM as part of the first
        // command.
        File.WriteAllText(helper, script, new UTF8Encoding(false));
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = helper,
            UseShellExecute = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
        });
    }

    /// <summary>
    /// Releases both shared resources; the instance must not be used afterwards.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
        _endpointRegistry.Dispose();
    }

    private static void WriteUpdateDebugLog(string message)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AltaDor", "Logs");
            Directory.CreateDirectory(folder);
            // Appends to update.log under local application data with a local-time timestamp.
            File.AppendAllText(Path.Combine(folder, "update.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never block an update or installer launch.
        }
    }
}
