using System.Security.Cryptography;
using System.Text.Json;

namespace AltaDor.Core.Security;

/// <summary>
/// Keeps this device's identity in a file, so the same device answers the service every time.
/// </summary>
public static class DeviceManager
{
    private static readonly object SyncRoot = new();
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AltaDor", "device.json");

    /// <summary>
    /// Returns the stored identity only when both fields are non-blank. Otherwise, or when the file
    /// holds bad JSON, a new identity is created and overwrites the file.
    /// </summary>
    public static DeviceIdentity LoadOrCreate()
    {
        // Stops two callers in this process from creating different identities on first run.
        lock (SyncRoot)
        {
            try
            {
                if (File.Exists(FilePath) &&
                    JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(FilePath)) is { } stored &&
                    !string.IsNullOrWhiteSpace(stored.DeviceKey) &&
                    !string.IsNullOrWhiteSpace(stored.InstallationId))
                {
                    return stored;
                }
            }
            catch (JsonException)
            {
            }

            var created = new DeviceIdentity(
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
                Guid.NewGuid().ToString("D"));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(created));
            return created;
        }
    }
}
