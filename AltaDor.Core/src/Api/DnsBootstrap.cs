/*
 * Supplies SocketsHttpHandler instances that resolve host names through DNS-over-HTTPS instead of
 * the system resolver. ResolveAsync tries a fixed primary resolver, then resolvers set through
 * SetPanelResolvers. For each resolver it encodes a raw query with Query, posts it as
 * application/dns-message, and extracts addresses with Parse and SkipName. The first resolver
 * returning any address wins. If none does, lookup falls back to Dns.GetHostAddressesAsync. The
 * resolver list is static and shared by every handler.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Diagnostics;

namespace AltaDor.Core.Api;

internal static class DnsBootstrap
{
    private static readonly Uri PrimaryResolver = new("https://doh.example:8443/dqn");
    /// <summary>
    /// Replaced as a whole array and read through Volatile, so readers see either the old or the
    /// new list, never a mix.
    /// </summary>
    private static Uri[] _panelResolvers = Array.Empty<Uri>();
    /// <summary>
    /// A plain handler rather than CreateHandler, so resolver host names are looked up by the
    /// system resolver instead of recursing into ResolveAsync; redirects are refused and each
    /// request times out after five seconds.
    /// </summary>
    private static readonly HttpClient DohClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
    })
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    private static IEnumerable<Uri> Resolvers =>
        new[] { PrimaryResolver }.Concat(Volatile.Read(ref _panelResolvers));

    internal static void SetPanelResolvers(IEnumerable<string> urls)
    {
        var resolvers = urls
            .Select(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null)
            .Where(uri => uri is not null && uri != PrimaryResolver)
            .Cast<Uri>()
            .DistinctBy(uri => uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        Volatile.Write(ref _panelResolvers, resolvers);
    }

    /// <summary>
    /// Returns a new handler on each call; only the connect step is replaced, and TLS is limited to
    /// 1.2 and 1.3.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        SslOptions = new SslClientAuthenticationOptions
        {
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
        },
        ConnectCallback = async (context, ct) =>
        {
            var host = context.DnsEndPoint.Host;
            // IP literals skip resolution entirely.
            var ips = IPAddress.TryParse(host, out var literal)
                ? [literal]
                : await ResolveAsync(host, ct);
            Exception? lastError = null;
            // Addresses are tried in resolver order; the first socket that connects is wrapped and
            // owns the socket.
            foreach (var ip in ips)
            {
                var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(ip, context.DnsEndPoint.Port), ct);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception error) when (error is SocketException || error is IOException || error is OperationCanceledException)
                {
                    lastError = error;
                    socket.Dispose();
                    // Caller cancellation aborts the loop; other failures move on to the next
                    // address.
                    if (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                }
            }
            // Also reached with a null inner error when resolution returned no addresses.
            throw new IOException("No reachable DoH-resolved endpoint", lastError);
        }
    };

    /// <summary>
    /// Both queries must succeed for a resolver to count. An exception on the AAAA query abandons
    /// that resolver, including A addresses already gathered from it.
    /// </summary>
    private static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct)
    {
        foreach (var resolver in Resolvers)
        {
            try
            {
                var results = new List<IPAddress>();
                // Asks for both A (1) and AAAA (28) records from the same resolver before moving to
                // the next one.
                foreach (ushort type in new ushort[] { 1, 28 })
                {
                    var packet = Query(host, type);
                    using var request = new HttpRequestMessage(HttpMethod.Post, resolver);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
                    request.Content = new ByteArrayContent(packet);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
                    Trace.WriteLine($"AltaDorDoH DOH_ATTEMPT provider={resolver.Host} host={host} type={type}");
                    using var response = await DohClient.SendAsync(request, ct);
                    Trace.WriteLine($"AltaDorDoH DOH_HTTP provider={resolver.Host} status={(int)response.StatusCode} type={type}");
                    response.EnsureSuccessStatusCode();
                    if (!string.Equals(
                        response.Content.Headers.ContentType?.MediaType,
                        "application/dns-message",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Unexpected DoH response content type");
                    }
                    var responseBytes = await response.Content.ReadAsByteArrayAsync(ct);
                    results.AddRange(Parse(responseBytes, type));
                }
                // A resolver that answers with no matching records is passed over like a failing
                // one.
                if (results.Count > 0)
                {
                    return results.Distinct().ToArray();
                }
            }
            catch (Exception error) when (
                error is HttpRequestException ||
                error is IOException ||
                error is ArgumentException ||
                error is OperationCanceledException)
            {
                Trace.WriteLine($"AltaDorDoH DOH_FAILURE provider={resolver.Host} error={error.GetType().Name} message={error.Message}");
                // A DohClient timeout also surfaces as OperationCanceledException; the caller's
                // token tells it apart, so only real cancellation escapes and a timeout moves to
                // the next resolver.
                if (ct.IsCancellationRequested)
                {
                    throw;
                }
            }
        }
        // Reached when every DoH resolver failed or returned nothing.
        return await Dns.GetHostAddressesAsync(host, ct);
    }

    /// <summary>
    /// Encodes a fixed header, then each dot-separated label with a length prefix. "api.h" becomes
    /// 3 'a' 'p' 'i' 1 'h' 0. An empty label, as from a trailing dot, throws IOException, so every
    /// resolver fails the same way and system DNS is used. Non-ASCII characters are encoded as '?'.
    /// </summary>
    private static byte[] Query(string host, ushort type)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(new byte[] { 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
        foreach (var label in host.Split('.'))
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(label);
            if (bytes.Length < 1 || bytes.Length > 63)
            {
                throw new IOException("Invalid DNS label");
            }
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
        }
        writer.Write((byte)0);
        // Record type big-endian, followed by the two-byte class value that Parse accepts.
        writer.Write((byte)(type >> 8));
        writer.Write((byte)type);
        writer.Write((byte)0);
        writer.Write((byte)1);
        return stream.ToArray();
    }

    /// <summary>
    /// Returns nothing for data shorter than the 12-byte header, for a nonzero response code in the
    /// low bits of byte 3, or when the response flag in byte 2's top bit is clear. Question and
    /// answer counts are read big-endian from bytes 4–7.
    /// </summary>
    private static IEnumerable<IPAddress> Parse(byte[] data, ushort requested)
    {
        if (data.Length < 12 || (data[3] & 0x0f) != 0 || (data[2] & 0x80) == 0)
        {
            yield break;
        }
        var offset = 12;
        var questions = (data[4] << 8) | data[5];
        var answers = (data[6] << 8) | data[7];
        // Caps bound the work done on an implausible response.
        if (questions > 10 || answers > 100)
        {
            yield break;
        }
        // Each question is a name followed by four bytes of type and class.
        for (var question = 0; question < questions; question++)
        {
            if (!SkipName(data, ref offset) || offset + 4 > data.Length)
            {
                yield break;
            }
            offset += 4;
        }
        for (var answer = 0; answer < answers; answer++)
        {
            if (!SkipName(data, ref offset) || offset + 10 > data.Length)
            {
                yield break;
            }
            // Each answer's fixed part is 10 bytes: type, class, a skipped four-byte TTL, then
            // data length at offset 8.
            var type = (data[offset] << 8) | data[offset + 1];
            var dnsClass = (data[offset + 2] << 8) | data[offset + 3];
            var length = (data[offset + 8] << 8) | data[offset + 9];
            offset += 10;
            if (offset + length > data.Length)
            {
                yield break;
            }
            // Keeps only records of the requested type, class 1, and exact address size (4 bytes
            // for type 1, otherwise 16). Other records, such as aliases, are skipped using their
            // length.
            if (type == requested && dnsClass == 1 && length == (type == 1 ? 4 : 16))
            {
                yield return new IPAddress(data.AsSpan(offset, length));
            }
            offset += length;
        }
    }

    /// <summary>
    /// A two-byte compression pointer ends the name without being followed. Labels longer than 63,
    /// which includes the other reserved prefixes, fail. The guard stops after 128 labels.
    /// </summary>
    private static bool SkipName(byte[] data, ref int offset)
    {
        for (var guard = 0; guard < 128 && offset < data.Length; guard++)
        {
            var length = data[offset++];
            if (length == 0)
            {
                return true;
            }
            if ((length & 0xc0) == 0xc0)
            {
                if (offset >= data.Length)
                {
                    return false;
                }
                offset++;
                return true;
            }
            if (length > 63 || offset + length > data.Length)
            {
                return false;
            }
            offset += length;
        }
        return false;
    }
}
