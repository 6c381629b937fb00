/*
 * Starts and stops a local VPN connection in two stages: an Xray process listening on local SOCKS
 * and HTTP ports and, in full-tunnel mode, a sing-box process that creates a TUN adapter and feeds
 * traffic into the SOCKS port. StartAsync first tears down any previous session and picks the
 * physical IPv4 interface. It then resolves the server host over DNS-over-HTTPS, with a system DNS
 * fallback, and checks Xray with a port probe, a SOCKS handshake and a public-IP lookup before
 * choosing a mode. Unexpected exits of either process surface through one Exited event, and a
 * bounded timestamped log records each step.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Net.NetworkInformation;
using AltaDor.Vpn.Proxy;
using AltaDor.Vpn.Connection;
using AltaDor.Vpn.Runtime;
using AltaDor.Vpn.Tun;
using AltaDor.Vpn.Xray;
using AltaDor.Vpn.Windows;

namespace AltaDor.Vpn.Engine;

/// <summary>
/// موتور اصلی اتصال.
/// Xray روی پورت‌های لوکال راه‌اندازی می‌شود؛ در حالت اتصال کامل sing-box یک رابط TUN
/// می‌سازد و ترافیک را به Xray می‌فرستد.
/// </summary>
public sealed class SingBoxTunnelEngine : IBelroroVpnEngine, IAsyncDisposable
{
    private readonly XrayManager _xray = new();
    private readonly SingBoxManager _singBox = new();
    private readonly SystemProxyManager _systemProxy = new();
    private readonly SystemDnsRedirector _systemDns = new();
    /// <summary>
    /// Diagnostic log for the tunnel stage, cleared on each start and trimmed by Append; TunnelLog
    /// joins it with sing-box's own recent output.
    /// </summary>
    private readonly StringBuilder _tunLog = new();
    /// <summary>
    /// Set by StopAsync and cleared only after StartAsync's own StopAsync call, so process exits
    /// caused by a deliberate stop are not reported through Exited.
    /// </summary>
    private bool _stopping;

    /// <summary>
    /// Xray must be running in every mode; the SystemProxy mode needs nothing else, while the
    /// DnsSecure and NativeTun modes also require the sing-box process.
    /// </summary>
    public bool IsRunning => _xray.IsRunning && (Mode == EffectiveConnectionMode.SystemProxy || (Mode == EffectiveConnectionMode.DnsSecure && _singBox.IsRunning) || (Mode == EffectiveConnectionMode.NativeTun && _singBox.IsRunning));
    public string RecentLog => _xray.RecentLog;
    /// <summary>لاگ TUN برای عیب‌یابی توسط کاربر.</summary>
    public string TunnelLog => _tunLog + _singBox.RecentLog;
    public EffectiveConnectionMode Mode { get; private set; }
    public event EventHandler<int>? Exited;

    public SingBoxTunnelEngine()
    {
        // Both handlers pass the child's exit code through unchanged, so a subscriber cannot tell
        // which process ended.
        _xray.Exited += (_, code) => { if (!_stopping) Exited?.Invoke(this, code); };
        _singBox.Exited += (_, code) => { if (!_stopping) Exited?.Invoke(this, code); };
    }

    public async Task<EngineStartResult> StartAsync(ConnectionOptions options, CancellationToken cancellationToken = default)
    {
        // Any earlier session is stopped first, which also sets _stopping; it is reset on the next
        // line so crashes during this start are reported again.
        await StopAsync();
        _stopping = false;
        _tunLog.Clear();
        RuntimeProcessCleaner.StopOwnedProcesses();
        // Fails early if the configured SOCKS or HTTP port is still taken, before Xray would bind
        // it.
        RuntimeProcessCleaner.EnsurePortsAvailable(options.SocksPort, options.HttpPort);
        await XrayRuntime.EnsureInstalledAsync(cancellationToken);
        XrayRuntime.DeleteLegacyPlaintextConfig();
        // Both values may be null when no suitable adapter is found; Xray then gets no outbound
        // binding and the log shows "auto".
        var (interfaceName, localAddress) = GetPrimaryNetworkBinding();
        Append($"Physical interface={interfaceName ?? "auto"}, IPv4={localAddress ?? "auto"}");
        // The host is resolved before any TUN exists so the lookup goes over the physical network;
        // a null result is passed on and the builder receives it unchanged.
        var resolvedServer = await ResolveServerAddressAsync(options.Server.Host, options.DohUrls ?? Array.Empty<string>(), cancellationToken);
        if (!string.IsNullOrWhiteSpace(resolvedServer) && !string.Equals(resolvedServer, options.Server.Host, StringComparison.OrdinalIgnoreCase))
            Append("Proxy endpoint pre-resolved before tunnel (panel DoH first, system DNS fallback).");
        var xrayConfig = XrayConfigBuilder.Build(options.Server, options.SocksPort, options.HttpPort, isolated: false, outboundInterface: interfaceName, localOutboundAddress: localAddress, resolvedServerAddress: resolvedServer);
        _xray.Start(XrayRuntime.ExecutablePath, xrayConfig);
        // The three checks run in order of increasing depth: the port accepts TCP, then speaks
        // SOCKS5, then actually reaches the internet through the HTTP port.
        await WaitForPortAsync(options.SocksPort, cancellationToken);
        await VerifySocks5HandshakeAsync(options.SocksPort, cancellationToken);
        var proxyIp = await GetPublicIpViaLocalProxyAsync(options.HttpPort, cancellationToken);
        // A null public IP counts as failure here, unlike the background check, so an unusable
        // core never gets a TUN in front of it.
        if (string.IsNullOrWhiteSpace(proxyIp)) throw new InvalidOperationException("هسته ارتباط قبل از راه‌اندازی TUN پاسخ نداد.");

        if (!options.FullTunnelMode)
        {
            // In proxy-only mode the system proxy is optional; without it the local ports are
            // simply left for apps that are set up to use them.
            if (options.EnableSystemProxy) _systemProxy.Enable("127.0.0.1", options.HttpPort);
            Mode = EffectiveConnectionMode.SystemProxy;
            return new EngineStartResult(proxyIp, Mode, "اتصال برقرار شد.");
        }

        await SingBoxRuntime.EnsureInstalledAsync(cancellationToken);
        Append("در حال راه‌اندازی اتصال کامل...");
        // sing-box only receives the SOCKS port and split-tunnel settings; it reaches the server
        // solely through Xray.
        var singConfig = SingBoxTunConfigBuilder.Build(options.SocksPort, Array.Empty<string>(), false, options.SplitTunnelMode, options.SplitTunnelApps, options.SplitRouteRules);
        _singBox.Start(SingBoxRuntime.ExecutablePath, singConfig);
        await WaitForSingBoxTunAsync(cancellationToken);
        // The config is removed only once the adapter is up, because the process reads it during
        // startup.
        _singBox.RemoveStartupConfigAfterReady();
        Mode = EffectiveConnectionMode.NativeTun;
        Append("اتصال کامل فعال شد.");
        // Fire-and-forget: the result only goes to the log and never changes Mode or the returned
        // result.
        _ = VerifyTunnelInBackgroundAsync();
        return new EngineStartResult(proxyIp, Mode, "اتصال کامل برقرار شد.");
    }
    private async Task WaitForSingBoxTunAsync(CancellationToken token)
    {
        // Polls every 200 ms for up to 18 seconds, failing at once if sing-box exits so its last
        // log line appears in the error instead of a timeout.
        var deadline = DateTime.UtcNow.AddSeconds(18);
        while (DateTime.UtcNow < deadline)
        {
            token.ThrowIfCancellationRequested();
            if (!_singBox.IsRunning) throw new InvalidOperationException("سامانه ارتباط هنگام راه‌اندازی متوقف شد: " + LastLine(_singBox.RecentLog));
            var adapter = NativeTunWindowsManager.FindOperationalAdapter();
            if (adapter is not null) { Append("رابط ارتباط آماده شد: " + adapter.Name); return; }
            await Task.Delay(200, token);
        }
        throw new TimeoutException("آماده‌سازی اتصال کامل در مهلت مقرر انجام نشد: " + LastLine(_singBox.RecentLog));
    }
    private async Task VerifyTunnelInBackgroundAsync()
    {
        // With no proxy the request follows the system's normal routing, so it checks whatever
        // path ordinary traffic now takes; an empty result is logged but is not treated as an
        // error.
        try { await Task.Delay(400); var ip = await GetPublicIpAsync(null, CancellationToken.None); Append(string.IsNullOrWhiteSpace(ip) ? "بررسی تکمیلی پاسخ نداد؛ اتصال همچنان فعال است." : "اتصال کامل تأیید شد. IP خروجی=" + ip); }
        catch (Exception ex) { Append("هشدار بررسی اتصال: " + ex.Message); }
    }

    private static async Task WaitForPortAsync(int port, CancellationToken token)
    {
        // Polls every 150 ms for up to 6 seconds; connection errors are swallowed, but a cancelled
        // token makes the delay throw, so cancellation still ends the wait.
        var deadline = DateTime.UtcNow.AddSeconds(6);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port, token);
                return;
            }
            catch
            {
                await Task.Delay(150, token);
            }
        }
        throw new TimeoutException($"پورت محلی 127.0.0.1:{port} فعال نشد.");
    }

    private static async Task VerifySocks5HandshakeAsync(int port, CancellationToken token)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port, token);
        await using var stream = client.GetStream();
        // Sends a SOCKS5 greeting and requires the two-byte reply to match the expected version
        // and method exactly; a short read is treated the same as a wrong reply.
        await stream.WriteAsync(new byte[] { 0x05, 0x01, 0x00 }, token);
        var response = new byte[2];
        if (await stream.ReadAsync(response, token) != 2 || response[0] != 0x05 || response[1] != 0x00)
            throw new InvalidOperationException("هسته ارتباط پاسخ معتبر نداد.");
    }

    /// <summary>
    /// آدرس IPv4 سرور را قبل از ساخت مسیر TUN به دست می‌آورد. اگر همین کار بعد از راه‌اندازی TUN انجام شود،
    /// برخی سیستم‌ها نام سرور را از آداپتور نادرست می‌پرسند یا داده DNS از مسیر نادرست برمی‌گردد.
    /// </summary>
    private static async Task<string?> ResolveServerAddressAsync(string host, IReadOnlyList<string> dohUrls, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;
        host = host.Trim();
        // An IP literal skips DNS entirely; an IPv6 literal yields null because only IPv4 is
        // returned.
        if (IPAddress.TryParse(host, out var direct)) return direct.AddressFamily == AddressFamily.InterNetwork ? direct.ToString() : null;

        // The built-in endpoint is tried before the panel's list; non-HTTPS or malformed URLs are
        // dropped and case-insensitive duplicates removed.
        var dohEndpoints = new[] { "https://resolver.example:8443/dqn" }
            .Concat(dohUrls ?? Array.Empty<string>())
            .Where(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var endpoint in dohEndpoints)
        {
            token.ThrowIfCancellationRequested();
            // Each endpoint gets its own 5-second limit linked to the caller's token; the filter
            // below swallows only that per-endpoint timeout, while a caller cancellation
            // propagates.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                var resolved = await ResolveAWithDohAsync(endpoint, host, timeout.Token);
                if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (HttpRequestException) { }
            catch (IOException) { }
            catch (FormatException) { }
        }
        try
        {
            // System DNS is the last resort; any failure, including cancellation, returns null
            // rather than aborting the start.
            var results = await Dns.GetHostAddressesAsync(host, token);
            return results.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch { return null; }
    }

    private static async Task<string?> ResolveAWithDohAsync(string url, string host, CancellationToken token)
    {
        var query = BuildDnsAQuery(host);
        // The client's own timeout is disabled because the caller's linked token already limits
        // each request.
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = new ByteArrayContent(query);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
        request.Headers.Accept.ParseAdd("application/dns-message");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token);
        if (!response.IsSuccessStatusCode) return null;
        return ParseFirstIpv4Answer(await response.Content.ReadAsByteArrayAsync(token));
    }

    private static byte[] BuildDnsAQuery(string host)
    {
        using var stream = new MemoryStream();
        stream.Write(new byte[] { 0x4D, 0x47, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
        // Each label is written as a length byte followed by its ASCII bytes; "a.bc." becomes 1
        // 'a' 2 'b' 'c' and then the zero terminator written below.
        foreach (var label in host.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            // Empty labels, as in "a..b", and labels over 63 bytes throw FormatException, which
            // the resolver loop catches before it moves to the next endpoint.
            if (bytes.Length is > 63 or 0) throw new FormatException("Invalid DNS hostname.");
            stream.WriteByte((byte)bytes.Length); stream.Write(bytes);
        }
        stream.WriteByte(0); stream.Write(new byte[] { 0x00, 0x01, 0x00, 0x01 });
        return stream.ToArray();
    }

    private static string? ParseFirstIpv4Answer(byte[] message)
    {
        if (message.Length < 12) return null;
        var qdCount = (message[4] << 8) | message[5];
        var anCount = (message[6] << 8) | message[7];
        var offset = 12;
        // Question entries are skipped as a name plus four fixed bytes, with a bounds check before
        // each advance.
        for (int i = 0; i < qdCount; i++)
        {
            if (!SkipDnsName(message, ref offset) || offset + 4 > message.Length) return null;
            offset += 4;
        }
        for (int i = 0; i < anCount; i++)
        {
            // Each answer needs its name plus ten fixed bytes: type, class, four skipped bytes and
            // the data length read from the last two.
            if (!SkipDnsName(message, ref offset) || offset + 10 > message.Length) return null;
            int type = (message[offset] << 8) | message[offset + 1];
            int dnsClass = (message[offset + 2] << 8) | message[offset + 3];
            int dataLength = (message[offset + 8] << 8) | message[offset + 9];
            offset += 10;
            if (offset + dataLength > message.Length) return null;
            // Only a record of type 1, class 1 and exactly four data bytes is accepted; other
            // records are skipped by their data length, so the first match wins.
            if (type == 1 && dnsClass == 1 && dataLength == 4)
                return new IPAddress(message.AsSpan(offset, 4)).ToString();
            offset += dataLength;
        }
        return null;
    }

    private static bool SkipDnsName(byte[] message, ref int offset)
    {
        while (offset < message.Length)
        {
            var label = message[offset++];
            if (label == 0) return true;
            // A label byte with both top bits set is a two-byte compression pointer; it ends the
            // name in place and is never followed.
            if ((label & 0xC0) == 0xC0) { if (offset >= message.Length) return false; offset++; return true; }
            // A label byte with only one top bit set, or a length past the end of the message,
            // makes the whole parse fail.
            if ((label & 0xC0) != 0 || offset + label > message.Length) return false;
            offset += label;
        }
        return false;
    }

    private static (string? Name, string? Address) GetPrimaryNetworkBinding()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            // Adapters matching this name filter are skipped, as are loopback and down ones; only
            // an adapter with a usable IPv4 gateway and a non-loopback IPv4 address qualifies.
            if (nic.Name.Contains("AltaDor", StringComparison.OrdinalIgnoreCase)) continue;
            var properties = nic.GetIPProperties();
            if (!properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;
            var address = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))?.Address.ToString();
            if (!string.IsNullOrWhiteSpace(address)) return (nic.Name, address);
        }
        return (null, null);
    }

    private static Task<string?> GetPublicIpViaLocalProxyAsync(int port, CancellationToken token) =>
        GetPublicIpAsync(new WebProxy($"http://127.0.0.1:{port}"), token);

    private static async Task<string?> GetPublicIpAsync(IWebProxy? proxy, CancellationToken token)
    {
        using var handler = new HttpClientHandler { UseProxy = proxy is not null, Proxy = proxy };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(AltaDor.Core.Models.AppInfo.UserAgent);
        // نباید با یک ip-check واحد کل اتصال رد شود.
        foreach (var endpoint in new[] { "https://api.ipify.org", "https://ifconfig.me/ip" })
        {
            try
            {
                var ip = (await client.GetStringAsync(endpoint, token)).Trim();
                // Only a body that parses as an IP address counts; anything else falls through to
                // the next endpoint.
                if (IPAddress.TryParse(ip, out _)) return ip;
            }
            // A cancelled attempt is passed on; any other failure tries the next endpoint.
            catch when (!token.IsCancellationRequested) { }
        }
        return null;
    }

    /// <summary>
    /// Once the log passes 16000 characters its oldest text is cut so 12000 remain; at 16050
    /// characters, the first 4050 are removed.
    /// </summary>
    private void Append(string message) { _tunLog.AppendLine($"[{DateTime.Now:HH:mm:ss}] {message}"); if (_tunLog.Length > 16000) _tunLog.Remove(0, _tunLog.Length - 12000); }
    /// <summary>
    /// Falls back to "no log" when the text has no non-empty line, so error messages never end
    /// blank.
    /// </summary>
    private static string LastLine(string text) => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "no log";

    public Task StopAsync()
    {
        _stopping = true;
        Mode = EffectiveConnectionMode.None;
        // System proxy and DNS settings are restored before the processes stop, so the machine
        // does not keep pointing at ports that are no longer served.
        _systemProxy.Restore();
        _systemDns.Restore();
        _singBox.Stop();
        _xray.Stop();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _singBox.Dispose();
        _xray.Dispose();
    }
}
