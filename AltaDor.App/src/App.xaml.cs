/*
 * Fixes the process culture to en-US, keeps one running instance per logon session, registers the
 * deep-link URI scheme, and starts a telemetry heartbeat that fires once at startup and then every
 * 24 hours. OnExit disposes the timer and the telemetry service.
 */
using AltaDor.Core.Api;
using AltaDor.Core.Models;
using System.Windows;
using System.Windows.Threading;

namespace AltaDor.App;

public partial class App : Application
{
    private ClientTelemetryService? _telemetry;
    private System.Threading.Timer? _heartbeatTimer;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The culture is set before base.OnStartup, so threads created later, including timer
        // callbacks, format values as en-US.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        base.OnStartup(e);

        if (!DeepLinkManager.AcquireSingleInstance(e.Args))
        {
            // A second instance stops here after forwarding any deep link. OnExit still runs, and
            // the null fields are skipped there.
            Shutdown();
            return;
        }

        DeepLinkManager.RegisterUriScheme();

        _telemetry = new ClientTelemetryService();
        _ = SendHeartbeatAsync();
        _heartbeatTimer = new System.Threading.Timer(_ => _ = SendHeartbeatAsync(), null,
            TimeSpan.FromHours(24), TimeSpan.FromHours(24));
    }

    private async Task SendHeartbeatAsync()
    {
        try
        {
            // The null-forgiving operator relies on _telemetry being assigned before the first
            // call in OnStartup.
            await _telemetry!.RegisterOrHeartbeatAsync(LocalizationManager.CurrentLanguage ?? "en");
        }
        catch { /* fire-and-forget; telemetry failure must never block the UI */ }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The timer is disposed first so no new tick starts against a disposed telemetry service.
        _heartbeatTimer?.Dispose();
        _telemetry?.Dispose();
        base.OnExit(e);
    }
}
