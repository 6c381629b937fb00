namespace AltaDor.Vpn.Connection;

/// <summary>
/// Byte counts are running totals, while the two doubles are rates per second.
/// </summary>
public sealed record TrafficSnapshot(long UploadBytes, long DownloadBytes, double UploadBytesPerSecond, double DownloadBytesPerSecond);
