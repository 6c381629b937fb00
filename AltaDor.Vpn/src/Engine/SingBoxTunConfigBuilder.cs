/*
 * Builds the JSON configuration text for a sing-box instance in one of two shapes. In DNS-only
 * mode it listens on loopback port 53 over UDP and TCP, answers those queries with its DNS servers
 * and sends everything else direct. Otherwise it opens a TUN adapter and routes captured traffic
 * either to a SOCKS5 server on a loopback port given by the caller or straight out, according to
 * destination rules and a per-application split-tunnel list. BuildDnsServers turns DoH URLs into
 * server entries and names the final DNS tag, BuildTunnelRules orders the routing rules, and Build
 * joins them into one document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using AltaDor.Core.Models;

namespace AltaDor.Vpn.Engine;

public static class SingBoxTunConfigBuilder
{
    public static string Build(
        int xraySocksPort,
        IReadOnlyList<string> dohUrls,
        bool dnsOnly,
        string splitTunnelMode = "EXCLUDE",
        IReadOnlyList<string>? splitTunnelApps = null,
        IReadOnlyList<SplitRouteRule>? splitRouteRules = null)
    {
        (JsonArray dnsServers, string dnsFinal) = BuildDnsServers(dohUrls, dnsOnly);

        // DNS answers are limited to IPv4, in step with the IPv4-only pre-resolution of DoH hosts
        // below.
        var root = new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["level"] = "info",
                ["timestamp"] = true,
            },
            ["dns"] = new JsonObject
            {
                ["servers"] = dnsServers,
                ["final"] = dnsFinal,
                ["strategy"] = "ipv4_only",
                ["cache_capacity"] = 4096,
                ["timeout"] = "5s",
            },
            ["inbounds"] = dnsOnly
                ? new JsonArray
                {
                    // حالت ساده رایانه (بدون کارت مجازی): پرس‌وجوهای دامنه روی
                    // ۱۲۷٫۰٫۰٫۱ و درگاه ۵۳ دریافت و به سرورهای DNS سپرده می‌شوند.
                    new JsonObject
                    {
                        ["type"] = "direct",
                        ["tag"] = "dns-in",
                        ["listen"] = "127.0.0.1",
                        ["listen_port"] = 53,
                        ["network"] = "udp",
                    },
                    new JsonObject
                    {
                        ["type"] = "direct",
                        ["tag"] = "dns-in-tcp",
                        ["listen"] = "127.0.0.1",
                        ["listen_port"] = 53,
                        ["network"] = "tcp",
                    },
                }
                : new JsonArray
                {
                    new JsonObject
                    {
                        // A new interface name is made on every build: the prefix plus the first
                        // eight hex digits of a fresh GUID.
                        ["type"] = "tun",
                        ["tag"] = "tun-in",
                        ["interface_name"] = "AltaDor-" + Guid.NewGuid().ToString("N")[..8],
                        ["address"] = new JsonArray("172.19.0.1/30"),
                        ["mtu"] = 1500,
                        ["auto_route"] = true,
                        ["strict_route"] = true,
                        ["stack"] = "mixed",
                    },
                },
            ["outbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "socks",
                    ["tag"] = "xray-socks",
                    ["server"] = "127.0.0.1",
                    ["server_port"] = xraySocksPort,
                    ["version"] = "5",
                },
                new JsonObject
                {
                    ["type"] = "direct",
                    ["tag"] = "direct",
                },
            },
            ["route"] = new JsonObject
            {
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = dnsFinal,
                ["rules"] = dnsOnly ? new JsonArray
                {
                    new JsonObject
                    {
                        // Queries arriving on either loopback inbound go to the DNS module instead
                        // of being forwarded as plain traffic.
                        ["inbound"] = new JsonArray("dns-in", "dns-in-tcp"),
                        ["action"] = "hijack-dns",
                    },
                } : BuildTunnelRules(splitTunnelMode, splitTunnelApps, splitRouteRules),
                ["final"] = dnsOnly ? "direct" : string.Equals(splitTunnelMode, "INCLUDE", StringComparison.OrdinalIgnoreCase) && splitTunnelApps != null && splitTunnelApps.Count > 0 ? "direct" : "xray-socks",
            },
        };

        return root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver(),
        });
    }


    private static JsonArray BuildTunnelRules(string mode, IReadOnlyList<string>? apps, IReadOnlyList<SplitRouteRule>? destinations)
    {
        // Rules match in order, so sniff runs first to give later domain rules a hostname taken
        // from the traffic, and a destination rule wins over the app rule for the same connection.
        JsonArray rules = new() { new JsonObject { ["action"] = "sniff" } };

        // مقصدهای دستی پیش از قواعد برنامه‌ها بررسی می‌شوند.
        foreach (SplitRouteRule destinationRule in destinations ?? Array.Empty<SplitRouteRule>())
        {
            // Blank values are dropped after trimming.
            string destination = (destinationRule.Value ?? string.Empty).Trim();
            if (destination.Length == 0)
                continue;

            // Any Action other than DIRECT, compared case-insensitively, routes through
            // xray-socks.
            var rule = new JsonObject
            {
                ["action"] = "route",
                ["outbound"] = destinationRule.Action.Equals("DIRECT", StringComparison.OrdinalIgnoreCase)
                    ? "direct"
                    : "xray-socks",
            };
            // A null Kind counts as DOMAIN, and any unrecognised kind also ends as an exact domain
            // match.
            string kind = (destinationRule.Kind ?? "DOMAIN").ToUpperInvariant();
            if (kind == "DOMAIN_SUFFIX")
            {
                // A leading dot is removed, so .example.com becomes example.com.
                rule["domain_suffix"] = new JsonArray(destination.TrimStart('.'));
            }
            else if (kind == "IP")
            {
                rule["ip_cidr"] = new JsonArray(destination + (destination.Contains(':') ? "/128" : "/32"));
            }
            else if (kind == "CIDR")
            {
                // A CIDR value is passed through as written.
                rule["ip_cidr"] = new JsonArray(destination);
            }
            else
            {
                rule["domain"] = new JsonArray(destination);
            }
            rules.Add(rule);
        }

        // Only the file name part counts, so C:\Apps\Game.exe and D:\game.exe collapse into a
        // single Game.exe through the case-insensitive Distinct, which keeps the first spelling.
        string[] executables = (apps ?? Array.Empty<string>())
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (executables.Length > 0)
        {
            // One rule covers all listed processes: INCLUDE sends them through xray-socks and any
            // other mode sends them direct.
            rules.Add(new JsonObject
            {
                ["process_name"] = new JsonArray(executables.Select(name => JsonValue.Create(name)).ToArray()),
                ["action"] = "route",
                ["outbound"] = mode.Equals("INCLUDE", StringComparison.OrdinalIgnoreCase)
                    ? "xray-socks"
                    : "direct",
            });
        }

        return rules;
    }

    private static (JsonArray Servers, string Final) BuildDnsServers(IReadOnlyList<string> dohUrls, bool dnsOnly)
    {
        // Only absolute https URLs are kept, with duplicates removed by case-insensitive
        // AbsoluteUri; anything else is dropped without an error.
        Uri[] safeUrls = (dohUrls ?? Array.Empty<string>())
            .Select(value =>
            {
                if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
                    return null;
                return uri;
            })
            .Where(uri => uri is not null)
            .Cast<Uri>()
            .DistinctBy(uri => uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // With no usable URL the system resolver is the only server and also the final one.
        if (safeUrls.Length == 0)
        {
            return (
                Servers: new JsonArray
                {
                    new JsonObject
                    {
                        ["type"] = "local",
                        ["tag"] = "dns-system",
                    },
                },
                Final: "dns-system");
        }

        // The local bootstrap server gives DoH servers whose host could not be pre-resolved a way
        // to look up their own name.
        var servers = new JsonArray
        {
            new JsonObject
            {
                ["type"] = "local",
                ["tag"] = "dns-bootstrap",
            },
        };

        for (int index = 0; index < safeUrls.Length; index++)
        {
            Uri uri = safeUrls[index];
            string serverHost = uri.Host;
            try
            {
                // The host is looked up now through the system resolver, a blocking call, and the
                // first IPv4 address becomes the server; a failed or IPv6-only lookup keeps the
                // host name.
                var ipv4 = Dns.GetHostAddresses(uri.Host)
                    .FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (ipv4 is not null)
                {
                    serverHost = ipv4.ToString();
                }
            }
            catch
            {
                // در صورت ناتوانی از پیشحل، همین نام سرور استفاده میشود.
            }

            var entry = new JsonObject
            {
                ["type"] = "https",
                ["tag"] = index == 0 ? "dns-primary" : $"dns-{index + 1}",
                ["server"] = serverHost,
                ["server_port"] = uri.IsDefaultPort ? 443 : uri.Port,
                ["path"] = string.IsNullOrWhiteSpace(uri.PathAndQuery) || uri.PathAndQuery == "/" ? "/dns-query" : uri.PathAndQuery,
                ["tls"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["server_name"] = uri.Host,
                },
            };
            // Only an entry still holding a host name needs the bootstrap resolver.
            if (serverHost == uri.Host)
            {
                entry["domain_resolver"] = "dns-bootstrap";
            }
            servers.Add(entry);
        }

        // The first kept URL is always the final DNS server, which Build also uses as the route's
        // default domain resolver.
        return (servers, "dns-primary");
    }
}
