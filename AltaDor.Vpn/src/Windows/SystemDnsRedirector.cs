namespace AltaDor.Vpn.Windows;

/// <summary>
/// Nothing redirects the system DNS in this version, so Restore has nothing to put back.
/// </summary>
public sealed class SystemDnsRedirector
{
    public void Restore()
    {
    }
}
