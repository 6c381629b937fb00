using AltaDor.Vpn.Diagnostics;

namespace AltaDor.Vpn.Engine;

public sealed record EngineHealth(EngineHealthState State, string Message);

/// <summary>
/// Checks the running engine every two seconds, the first time two seconds after Start, and
/// raises HealthChanged only when the state or message differs from the last one raised.
/// </summary>
public sealed class EngineHealthMonitor : IAsyncDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private CancellationTokenSource? _cts;
    private Task _loop = Task.CompletedTask;

    public event EventHandler<EngineHealth>? HealthChanged;

    /// <summary>
    /// May be called from a HealthChanged handler: the earlier loop ends once that handler returns.
    /// </summary>
    public void Start(Func<bool> isRunning, Func<bool> isAdapterUp, bool nativeTun, int socksPort, int httpPort)
    {
        Stop();
        var cts = new CancellationTokenSource();
        _cts = cts;
        _loop = Task.Run(() => RunAsync(isRunning, isAdapterUp, nativeTun, socksPort, cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task RunAsync(Func<bool> isRunning, Func<bool> isAdapterUp, bool nativeTun, int socksPort, CancellationToken token)
    {
        EngineHealth? last = null;
        try
        {
            while (true)
            {
                await Task.Delay(Interval, token);
                var health = !isRunning() ? new EngineHealth(EngineHealthState.Failed, "هسته ارتباط متوقف شده است.")
                    : nativeTun && !isAdapterUp() ? new EngineHealth(EngineHealthState.Failed, "هسته TUN متوقف شده است.")
                    : !await DiagnosticsCollector.CheckTcpPortAsync(socksPort, token) ? new EngineHealth(EngineHealthState.Degraded, "پورت SOCKS پاسخ نمی\u200Cدهد.")
                    : new EngineHealth(EngineHealthState.Healthy, "هسته اتصال سالم است.");
                if (token.IsCancellationRequested || health == last) continue;
                last = health;
                HealthChanged?.Invoke(this, health);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        await _loop;
    }
}
