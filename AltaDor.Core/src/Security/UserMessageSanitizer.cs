using System.Text.RegularExpressions;

namespace AltaDor.Core.Security;

/// <summary>
/// Keeps service and server addresses out of the text a user sees or copies.
/// </summary>
public static partial class UserMessageSanitizer
{
    private const string Hidden = "***";

    /// <summary>
    /// Returns fallback for blank input, or when nothing but hidden addresses and whitespace
    /// remains.
    /// </summary>
    public static string Sanitize(string? message, string fallback)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return fallback;
        }

        var sanitized = AddressPattern().Replace(message, Hidden).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized;
    }

    public static string SanitizeLog(string? text, IEnumerable<string?> hosts)
    {
        var result = text ?? "";
        foreach (var value in hosts)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // A full URL is reduced to its host, so every mention of that host is hidden and not
            // only the full URL. Other values are matched as trimmed text, ignoring case.
            var host = Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) ? uri.Host : value.Trim();
            result = result.Replace(host, Hidden, StringComparison.OrdinalIgnoreCase);
        }

        return result;
    }

    /// <summary>
    /// URLs, IPv4 addresses and host:port pairs.
    /// </summary>
    [GeneratedRegex(@"\b[a-z][a-z0-9+.-]*://\S+|\b\d{1,3}(\.\d{1,3}){3}(:\d+)?\b|\b([a-z0-9-]+\.)+[a-z]{2,}:\d+\b", RegexOptions.IgnoreCase)]
    private static partial Regex AddressPattern();
}
