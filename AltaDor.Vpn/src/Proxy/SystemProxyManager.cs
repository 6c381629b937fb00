/*
 * Enable takes one snapshot of the three WinINet proxy values in the current user's Internet
 * Settings key, points them at host:port with local names bypassed, and signals WinINet. Restore
 * writes that snapshot back, deleting values that were absent, then clears it and signals again.
 * The snapshot is held only in this instance, so Restore has to run on the same object that called
 * Enable.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AltaDor.Vpn.Proxy;

/// <summary>
/// Sets the Windows user proxy and puts back the settings it replaced; Restore does nothing when
/// Enable has not changed them.
/// </summary>
public sealed class SystemProxyManager
{
    private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;
    /// <summary>
    /// Null means no snapshot is held. Inside a snapshot, a null member means that value did not
    /// exist in the key before Enable.
    /// </summary>
    private (object? Enable, object? Server, object? Override)? _saved;

    public void Enable(string host, int port)
    {
        using var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey);
        // ??= keeps the first snapshot, so a second Enable (for example with another port) does
        // not record this class's own proxy as the original.
        _saved ??= (key.GetValue("ProxyEnable"), key.GetValue("ProxyServer"), key.GetValue("ProxyOverride"));
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyServer", $"{host}:{port}", RegistryValueKind.String);
        key.SetValue("ProxyOverride", "<local>", RegistryValueKind.String);
        NotifySettingsChanged();
    }

    public void Restore()
    {
        if (_saved is not { } saved) return;
        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey))
        {
            Put(key, "ProxyEnable", saved.Enable);
            Put(key, "ProxyServer", saved.Server);
            Put(key, "ProxyOverride", saved.Override);
        }
        // Clearing the snapshot lets a later Enable capture the settings as they are at that time.
        _saved = null;
        NotifySettingsChanged();
    }

    private static void Put(RegistryKey key, string name, object? value)
    {
        // A value that was missing before Enable is deleted, not left in place. SetValue without a
        // kind infers it from the boxed object, so a saved int goes back as a DWORD and a string
        // as a string.
        if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
        else key.SetValue(name, value);
    }

    /// <summary>
    /// Running programs read the new proxy only after WinINet is told the settings changed.
    /// </summary>
    private static void NotifySettingsChanged()
    {
        // A null handle applies the option to WinINet as a whole rather than to one session.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int bufferLength);
}
