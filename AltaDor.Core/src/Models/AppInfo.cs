namespace AltaDor.Core.Models;

public static class AppInfo
{
    /// <summary>
    /// Plain x.y.z, as UpdateService compares it with the server's versions.
    /// </summary>
    public const string Version = "1.0.0";
    public const string UserAgent = "AltaDorVPN/" + Version + " (Windows)";
}
