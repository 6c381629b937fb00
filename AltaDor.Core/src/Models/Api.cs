/*
 * Defines the JSON shapes exchanged with the API, together with a few local records. Request types
 * are serialized from their properties, and response types share an envelope of success, message,
 * data and error whose data part holds an account, config, commerce or traffic payload.
 * JsonPropertyName attributes set the wire names, and initializer defaults stay in place whenever
 * a property is missing from the JSON. ServerProfile and TrafficOutboxItem carry no wire names,
 * and UpdateInfo and CampaignInfo add small pieces of selection logic on top of the parsed fields.
 */
using System.Text.Json.Serialization;

namespace AltaDor.Core.Models;

public sealed class ClientInstallRequest
{
    [JsonPropertyName("installation_id")]
    public string InstallationId { get; init; } = "";
    [JsonPropertyName("device_key")]
    public string DeviceKey { get; init; } = "";
    /// <summary>
    /// Platform defaults to "windows", and AppVersion is read from AppInfo.Version when each
    /// instance is created.
    /// </summary>
    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "windows";
    [JsonPropertyName("app_version")]
    public string AppVersion { get; init; } = AppInfo.Version;
    [JsonPropertyName("os_version")]
    public string OsVersion { get; init; } = "";
    [JsonPropertyName("architecture")]
    public string Architecture { get; init; } = "";
    [JsonPropertyName("device_name")]
    public string DeviceName { get; init; } = "";
    [JsonPropertyName("language")]
    public string Language { get; init; } = "";
}

/// <summary>
/// Unlike the wire types, this has no JsonPropertyName attributes, so any JSON it appears in uses
/// the C# property names.
/// </summary>
public sealed class ServerProfile
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string CountryCode { get; init; } = "";
    public string GroupName { get; init; } = "";
    public string Protocol { get; init; } = "";
    public string RawConfig { get; init; } = "";
    public string OutboundJson { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; }
    /// <summary>
    /// PingMs and IsReachable are the only settable members, so they can be updated after the
    /// profile is built while the rest stay fixed. PingMs stays null until a value is assigned.
    /// </summary>
    public long? PingMs { get; set; }
    public bool IsReachable { get; set; }
    public bool OtherOperators { get; init; }
    /// <summary>
    /// AllOperators starts as true and OperatorIds starts empty, so a profile is not restricted to
    /// particular operators unless these are set.
    /// </summary>
    public bool AllOperators { get; init; } = true;
    public List<long> OperatorIds { get; init; } = [];
    public List<string> OperatorKeys { get; init; } = [];
    /// <summary>
    /// GroupName trimmed, lower-case, spaces as '-': "General Fast" is "general-fast".
    /// </summary>
    public string CacheKey => GroupName.Trim().ToLowerInvariant().Replace(' ', '-');
    /// <summary>
    /// This is an ordinal check on the already lower-cased key. For example, "Smart Route" becomes
    /// "smart-route" and is smart, while "Fast" is not.
    /// </summary>
    public bool IsSmart => CacheKey.Contains("smart", StringComparison.Ordinal);
}

public sealed class ApiError
{
    [JsonPropertyName("code")]
    public string? Code { get; init; }
    [JsonPropertyName("request_id")]
    public string? RequestId { get; init; }
}

public sealed class SubscriptionLinkInfo
{
    [JsonPropertyName("url")]
    public string Url { get; init; } = "";
    [JsonPropertyName("title")]
    public string? Title { get; init; }
    [JsonPropertyName("country_code")]
    public string? CountryCode { get; init; }
    [JsonPropertyName("flag")]
    public string? Flag { get; init; }
}

public sealed class SubscriptionInfo
{
    [JsonPropertyName("id")]
    public long Id { get; init; }
    [JsonPropertyName("title")]
    public string? Title { get; init; }
    [JsonPropertyName("source")]
    public string? Source { get; init; }
    [JsonPropertyName("is_unlimited")]
    public bool IsUnlimited { get; init; }
    [JsonPropertyName("activated_at")]
    public string? ActivatedAt { get; init; }
    [JsonPropertyName("activation_pending")]
    public bool ActivationPending { get; init; }
    /// <summary>
    /// Timestamps such as ActivatedAt and ExpiresAt stay as raw strings and are not parsed or
    /// validated here.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; init; }
    /// <summary>
    /// RemainingDays and RemainingBytes are nullable, so an absent value stays distinct from zero.
    /// TotalBytes and UsedBytes fall back to 0 when absent.
    /// </summary>
    [JsonPropertyName("remaining_days")]
    public int? RemainingDays { get; init; }
    [JsonPropertyName("total_bytes")]
    public long TotalBytes { get; init; }
    [JsonPropertyName("used_bytes")]
    public long UsedBytes { get; init; }
    [JsonPropertyName("remaining_bytes")]
    public long? RemainingBytes { get; init; }
    [JsonPropertyName("unlimited_traffic")]
    public bool UnlimitedTraffic { get; init; }
    /// <summary>
    /// This is derived from either flag and is excluded from JSON, so it is never read from or
    /// written to the wire.
    /// </summary>
    [JsonIgnore]
    public bool IsTrafficUnlimited => IsUnlimited || UnlimitedTraffic;
    [JsonPropertyName("device_limit")]
    public int DeviceLimit { get; init; }
    /// <summary>
    /// The single SubscriptionUrl and the SubscriptionUrls list are separate fields and are each
    /// filled only from their own JSON property.
    /// </summary>
    [JsonPropertyName("subscription_url")]
    public string? SubscriptionUrl { get; init; }
    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("subscription_urls")]
    public List<string> SubscriptionUrls { get; init; } = [];
    [JsonPropertyName("subscription_links")]
    public List<SubscriptionLinkInfo> SubscriptionLinks { get; init; } = [];
}

public sealed class AccountData
{
    [JsonPropertyName("subscription")]
    public SubscriptionInfo? Subscription { get; init; }
    /// <summary>
    /// Valid is nullable, so a missing "valid" field stays null rather than becoming false.
    /// </summary>
    [JsonPropertyName("valid")]
    public bool? Valid { get; init; }
}

public sealed class AccountResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }
    [JsonPropertyName("message")]
    public string? Message { get; init; }
    [JsonPropertyName("data")]
    public AccountData? Data { get; init; }
    [JsonPropertyName("error")]
    public ApiError? Error { get; init; }
}

public sealed class HybridConfigInfo
{
    [JsonPropertyName("id")]
    public long Id { get; init; }
    [JsonPropertyName("group_id")]
    public long? GroupId { get; init; }
    [JsonPropertyName("group_name")]
    public string? GroupName { get; init; }
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";
    /// <summary>
    /// If "priority" is absent, the value stays 100. If "all_operators" is absent, AllOperators
    /// stays true.
    /// </summary>
    [JsonPropertyName("priority")]
    public int Priority { get; init; } = 100;
    [JsonPropertyName("country_code")]
    public string CountryCode { get; init; } = "";
    [JsonPropertyName("flag")]
    public string? Flag { get; init; }
    [JsonPropertyName("all_operators")]
    public bool AllOperators { get; init; } = true;
    [JsonPropertyName("other_operators")]
    public bool OtherOperators { get; init; }
    [JsonPropertyName("operator_ids")]
    public List<long> OperatorIds { get; init; } = [];
    [JsonPropertyName("operator_keys")]
    public List<string> OperatorKeys { get; init; } = [];
    [JsonPropertyName("raw_config")]
    public string? RawConfig { get; init; }
    [JsonPropertyName("raw_config_type")]
    public string? RawConfigType { get; init; }
    /// <summary>
    /// The outbound object is kept as an unparsed JsonElement subtree and stays null when the
    /// property is missing.
    /// </summary>
    [JsonPropertyName("outbound")]
    public System.Text.Json.JsonElement? Outbound { get; init; }
}

public sealed class DetectedOperatorInfo
{
    [JsonPropertyName("id")]
    public long? Id { get; init; }
    [JsonPropertyName("key")]
    public string? Key { get; init; }
    [JsonPropertyName("name")]
    public string? Name { get; init; }
    [JsonPropertyName("asn")]
    public long? Asn { get; init; }
    [JsonPropertyName("matched")]
    public bool Matched { get; init; }
}

public sealed class HybridConfigData
{
    /// <summary>
    /// Source keeps "subscription" unless the response supplies a different value.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = "subscription";
    [JsonPropertyName("configs")]
    public List<HybridConfigInfo> Configs { get; init; } = [];
    [JsonPropertyName("subscription_urls")]
    public List<string> SubscriptionUrls { get; init; } = [];
    [JsonPropertyName("subscription_links")]
    public List<SubscriptionLinkInfo> SubscriptionLinks { get; init; } = [];
    [JsonPropertyName("detected_operator")]
    public DetectedOperatorInfo? DetectedOperator { get; init; }
}

public sealed class HybridConfigResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }
    [JsonPropertyName("message")]
    public string? Message { get; init; }
    [JsonPropertyName("data")]
    public HybridConfigData? Data { get; init; }
    [JsonPropertyName("error")]
    public ApiError? Error { get; init; }
}

public sealed class CampaignInfo
{
    [JsonPropertyName("id")]
    public int Id { get; init; }
    [JsonPropertyName("title")]
    public string Title { get; init; } = "";
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";
    [JsonPropertyName("body")]
    public string Body { get; init; } = "";
    [JsonPropertyName("image_url")]
    public string ImageUrl { get; init; } = "";
    [JsonPropertyName("link_url")]
    public string LinkUrl { get; init; } = "";
    [JsonPropertyName("action_url")]
    public string ActionUrl { get; init; } = "";
    [JsonPropertyName("action_text")]
    public string ActionText { get; init; } = "";
    [JsonPropertyName("placement")]
    public string Placement { get; init; } = "";
    [JsonPropertyName("status")]
    public string Status { get; init; } = "active";
    [JsonPropertyName("priority")]
    public int Priority { get; init; }
    [JsonPropertyName("starts_at")]
    public DateTimeOffset? StartsAt { get; init; }
    [JsonPropertyName("ends_at")]
    public DateTimeOffset? EndsAt { get; init; }

    /// <summary>
    /// The Status comparison ignores case, and only "inactive" and "disabled" switch a campaign
    /// off, so an empty or unknown status counts as active. Both time bounds are inclusive. For
    /// example, with StartsAt 10:00 and EndsAt 12:00, a now of exactly 12:00 is active and 12:01 is
    /// not.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => !Status.Equals("inactive", StringComparison.OrdinalIgnoreCase) &&
                                              !Status.Equals("disabled", StringComparison.OrdinalIgnoreCase) &&
                                              (StartsAt is null || StartsAt <= now) &&
                                              (EndsAt is null || EndsAt >= now);
}

public sealed class CommerceContentData
{
    [JsonPropertyName("premium_enabled")]
    public bool PremiumEnabled { get; init; }
    [JsonPropertyName("checkout_url")]
    public string CheckoutUrl { get; init; } = "";
    [JsonPropertyName("campaigns")]
    public List<CampaignInfo> Campaigns { get; init; } = [];
}

public sealed class CommerceContentResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }
    [JsonPropertyName("data")]
    public CommerceContentData? Data { get; init; }
    /// <summary>
    /// Campaigns can arrive either at the top level here or inside Data.Campaigns, and the two
    /// lists are deserialized independently.
    /// </summary>
    [JsonPropertyName("campaigns")]
    public List<CampaignInfo> Campaigns { get; init; } = [];
}

public sealed class TrafficReportRequest
{
    [JsonPropertyName("session_id")]
    public string SessionId { get; init; } = "";
    /// <summary>
    /// SequenceNumber and the timestamps are sent exactly as given, and StartedAt and ReportedAt
    /// are plain strings.
    /// </summary>
    [JsonPropertyName("sequence_number")]
    public int SequenceNumber { get; init; }
    [JsonPropertyName("started_at")]
    public string StartedAt { get; init; } = "";
    [JsonPropertyName("reported_at")]
    public string ReportedAt { get; init; } = "";
    [JsonPropertyName("upload_bytes")]
    public long UploadBytes { get; init; }
    [JsonPropertyName("download_bytes")]
    public long DownloadBytes { get; init; }
    [JsonPropertyName("profile_id")]
    public string? ProfileId { get; init; }
    [JsonPropertyName("profile_name")]
    public string? ProfileName { get; init; }
}

public sealed class TrafficReportData
{
    [JsonPropertyName("accepted")]
    public bool Accepted { get; init; }
    /// <summary>
    /// Duplicate is the server's own flag in the reply, and this type does nothing further with it.
    /// </summary>
    [JsonPropertyName("duplicate")]
    public bool Duplicate { get; init; }
    [JsonPropertyName("used_bytes")]
    public long UsedBytes { get; init; }
    [JsonPropertyName("remaining_bytes")]
    public long? RemainingBytes { get; init; }
    [JsonPropertyName("traffic_exhausted")]
    public bool TrafficExhausted { get; init; }
    [JsonPropertyName("subscription")]
    public SubscriptionInfo? Subscription { get; init; }
}

public sealed class TrafficReportResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }
    [JsonPropertyName("message")]
    public string? Message { get; init; }
    [JsonPropertyName("data")]
    public TrafficReportData? Data { get; init; }
    [JsonPropertyName("error")]
    public ApiError? Error { get; init; }
}

/// <summary>
/// This mirrors TrafficReportRequest with settable properties plus an Id. It has no wire names, so
/// its JSON uses the C# property names.
/// </summary>
public sealed class TrafficOutboxItem
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format, which is 32 hex digits without hyphens. A
    /// deserializer can overwrite it because the property is settable.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SessionId { get; set; } = "";
    public int SequenceNumber { get; set; }
    public string StartedAt { get; set; } = "";
    public string ReportedAt { get; set; } = "";
    public long UploadBytes { get; set; }
    public long DownloadBytes { get; set; }
    public string? ProfileId { get; set; }
    public string? ProfileName { get; set; }
}

public sealed class UpdateArchInfo
{
    [JsonPropertyName("url")]
    public string Url { get; init; } = "";
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";
    [JsonPropertyName("size")]
    public long Size { get; init; }
}

public sealed class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";
    [JsonPropertyName("minimum")]
    public string Minimum { get; init; } = "";
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }
    [JsonPropertyName("url")]
    public string Url { get; init; } = "";
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";
    [JsonPropertyName("size")]
    public long Size { get; init; }
    [JsonPropertyName("changes")]
    public List<string> Changes { get; init; } = [];
    [JsonPropertyName("x64")]
    public UpdateArchInfo? X64 { get; init; }
    [JsonPropertyName("x86")]
    public UpdateArchInfo? X86 { get; init; }

    /// <summary>
    /// Returns the architecture-specific installer for the running process.
    /// Falls back to the other architecture's asset, and then to the
    /// top-level url, sha256 and size.
    /// </summary>
    public UpdateArchInfo ResolveForCurrentArchitecture()
    {
        // Only an X86 process counts as 32-bit, so X64 and every other process architecture prefer
        // the X64 asset.
        bool is32Bit = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture ==
                       System.Runtime.InteropServices.Architecture.X86;
        UpdateArchInfo? preferred = is32Bit ? X86 : X64;
        UpdateArchInfo? fallback = is32Bit ? X64 : X86;
        // An asset with a blank Url is skipped, even if its sha256 and size are filled in.
        if (preferred is not null && !string.IsNullOrWhiteSpace(preferred.Url))
            return preferred;
        if (fallback is not null && !string.IsNullOrWhiteSpace(fallback.Url))
            return fallback;
        // This returns a new object built from the top-level fields, so the result is never null,
        // but its Url may still be empty.
        return new UpdateArchInfo { Url = Url, Sha256 = Sha256, Size = Size };
    }
}

public sealed class ActivationRequest
{
    [JsonPropertyName("code")]
    public string Code { get; init; } = "";
    [JsonPropertyName("device_key")]
    public string DeviceKey { get; init; } = "";
    [JsonPropertyName("installation_id")]
    public string InstallationId { get; init; } = "";
    [JsonPropertyName("device_name")]
    public string DeviceName { get; init; } = "";
}

public sealed class ActivationResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }
    [JsonPropertyName("message")]
    public string? Message { get; init; }
    /// <summary>
    /// Token is read from the top level of the reply, not from Data.
    /// </summary>
    [JsonPropertyName("token")]
    public string? Token { get; init; }
    [JsonPropertyName("data")]
    public AccountData? Data { get; init; }
    [JsonPropertyName("error")]
    public ApiError? Error { get; init; }
}
