using System.Text.Json;

namespace AltaDor.Core.Models;

/// <summary>
/// Turns the panel's configs into server profiles; the server's address and port are read from its
/// xray outbound (settings.vnext or settings.servers).
/// </summary>
public static class ServerProfileFactory
{
    /// <summary>
    /// One profile per config, in input order. A config whose outbound is not a JSON object gets an
    /// empty OutboundJson, Host "" and Port 0.
    /// </summary>
    public static List<ServerProfile> CreateProfiles(IEnumerable<HybridConfigInfo> configs)
    {
        return configs.Select(config =>
        {
            var outbound = config.Outbound is { ValueKind: JsonValueKind.Object } value ? value : (JsonElement?)null;
            var server = outbound is { } o ? FindServer(o) : null;
            // Protocol comes from the outbound's string "protocol" and falls back to
            // RawConfigType. Id uses the invariant culture, so its digits do not vary with the
            // machine's locale.
            return new ServerProfile
            {
                Id = config.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = config.Name,
                CountryCode = config.CountryCode,
                GroupName = config.GroupName ?? "",
                Protocol = outbound is { } p && p.TryGetProperty("protocol", out var protocol) && protocol.ValueKind == JsonValueKind.String
                    ? protocol.GetString() ?? ""
                    : config.RawConfigType ?? "",
                RawConfig = config.RawConfig ?? "",
                OutboundJson = outbound?.GetRawText() ?? "",
                Host = server is { } s && s.TryGetProperty("address", out var address) ? address.GetString() ?? "" : "",
                Port = server is { } t && t.TryGetProperty("port", out var port) && port.TryGetInt32(out var number) ? number : 0,
                AllOperators = config.AllOperators,
                OtherOperators = config.OtherOperators,
                OperatorIds = config.OperatorIds,
                OperatorKeys = config.OperatorKeys
            };
        }).ToList();
    }

    private static JsonElement? FindServer(JsonElement outbound)
    {
        if (!outbound.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // vnext is tried before servers, and only the first entry of a non-empty array is used;
        // any further entries are ignored.
        foreach (var name in new[] { "vnext", "servers" })
        {
            if (settings.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() > 0)
            {
                return list[0];
            }
        }

        return null;
    }
}
