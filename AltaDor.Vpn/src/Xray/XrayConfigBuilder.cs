/*
 * Builds xray's JSON config text from a server profile. The profile's outbound object is parsed,
 * tagged and patched with the resolved address, the source address and the bound interface. It is
 * then placed first in the outbound list, inside a fixed root that has two loopback inbounds and
 * an optional direct route. Xray uses the first outbound when no rule matches, which is why the
 * proxy leads the array.
 */
using System.Text.Json.Nodes;
using AltaDor.Core.Models;

namespace AltaDor.Vpn.Xray;

public static class XrayConfigBuilder
{
    /// <summary>
    /// SOCKS and HTTP listen on 127.0.0.1 only. The profile's outbound is the default route; its
    /// server address is replaced by resolvedServerAddress when given, keeping the host name as the
    /// TLS server name. Unless isolated, private addresses go out directly.
    /// </summary>
    public static string Build(
        ServerProfile server,
        int socksPort,
        int httpPort,
        bool isolated,
        string? outboundInterface,
        string? localOutboundAddress,
        string? resolvedServerAddress)
    {
        var proxy = JsonNode.Parse(server.OutboundJson)?.AsObject()
            ?? throw new InvalidOperationException("تنظیمات سرور انتخاب‌شده معتبر نیست.");
        // Any tag the profile carried is overwritten, so the outbound is always named proxy.
        proxy["tag"] = "proxy";
        if (!string.IsNullOrWhiteSpace(resolvedServerAddress))
        {
            // VMess and VLESS keep their servers under settings.vnext, while Trojan and
            // Shadowsocks use settings.servers. Every entry in whichever list exists gets the
            // address, so a profile with two vnext entries has both pointed at the same resolved
            // IP.
            foreach (var list in new[] { "vnext", "servers" })
            {
                if (proxy["settings"]?[list] is JsonArray entries)
                    foreach (var entry in entries.OfType<JsonObject>())
                        entry["address"] = resolvedServerAddress;
            }
            // Only an empty serverName is filled, so an SNI set explicitly in the profile wins
            // over the host name.
            if (proxy["streamSettings"]?["tlsSettings"] is JsonObject tls && string.IsNullOrWhiteSpace((string?)tls["serverName"]))
                tls["serverName"] = server.Host;
        }
        if (!string.IsNullOrWhiteSpace(localOutboundAddress))
            proxy["sendThrough"] = localOutboundAddress;
        if (!string.IsNullOrWhiteSpace(outboundInterface))
        {
            // ??= creates streamSettings and sockopt only when they are missing, keeping any
            // options the profile already set there.
            proxy["streamSettings"] ??= new JsonObject();
            proxy["streamSettings"]!["sockopt"] ??= new JsonObject();
            proxy["streamSettings"]!["sockopt"]!["interface"] = outboundInterface;
        }

        var outbounds = new JsonArray { proxy };
        var rules = new JsonArray();
        // An isolated config has neither a direct outbound nor any rule, so every destination,
        // private ones included, goes through proxy.
        if (!isolated)
        {
            outbounds.Add(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" });
            rules.Add(new JsonObject { ["type"] = "field", ["ip"] = new JsonArray("geoip:private"), ["outboundTag"] = "direct" });
        }

        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["tag"] = "socks-in",
                    ["protocol"] = "socks",
                    ["listen"] = "127.0.0.1",
                    ["port"] = socksPort,
                    ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true },
                },
                new JsonObject
                {
                    ["tag"] = "http-in",
                    ["protocol"] = "http",
                    ["listen"] = "127.0.0.1",
                    ["port"] = httpPort,
                },
            },
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject { ["rules"] = rules },
        };
        return root.ToJsonString();
    }
}
