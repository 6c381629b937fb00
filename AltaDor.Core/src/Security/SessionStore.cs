using System.Text.Json;

namespace AltaDor.Core.Security;

public sealed class StoredSession
{
    public bool Activated { get; set; }
    public string Token { get; set; } = "";
    public string ActivationCode { get; set; } = "";
}

/// <summary>
/// The signed-in session, kept beside the device identity so a restart starts logged in.
/// </summary>
public static class SessionStore
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AltaDor", "session.json");

    /// <summary>
    /// A missing or corrupt file gives a signed-out session, with Activated false and empty
    /// strings. Other read errors propagate.
    /// </summary>
    public static StoredSession Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(FilePath)) ?? new StoredSession()
                : new StoredSession();
        }
        catch (JsonException)
        {
            return new StoredSession();
        }
    }

    public static void SaveActivated(string token, string code)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Always stored as activated, replacing any earlier session in full.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new StoredSession { Activated = true, Token = token, ActivationCode = code }));
    }

    public static void Clear()
    {
        // Deleting a file that is already absent is not an error.
        File.Delete(FilePath);
    }
}
