using System.Diagnostics;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AltaDor.Core.Models;
using AltaDor.Vpn.Connection;

namespace AltaDor.App;

public partial class MainWindow
{
    /// <summary>
    /// Without a message the sub-status shows the state's default text (Ready, connection active,
    /// or nothing). Default texts follow the string tables, so they also hold for the first call,
    /// made before the language is applied.
    /// </summary>
    private void SetConnectionState(ConnectionState state, string? message = null)
    {
        _connectionState = state;
        ConnectStatusText.SetResourceReference(TextBlock.TextProperty, state switch
        {
            ConnectionState.Connecting => "App.PreparingConnection",
            ConnectionState.Connected => "App.Connected",
            ConnectionState.Error => "App.ConnectionError",
            _ => "App.Connect"
        });
        var defaultKey = state switch
        {
            ConnectionState.Disconnected => "App.Ready",
            ConnectionState.Connected => "App.ConnectionActive",
            _ => null
        };
        if (string.IsNullOrWhiteSpace(message) && defaultKey is not null)
        {
            ConnectSubStatusText.SetResourceReference(TextBlock.TextProperty, defaultKey);
        }
        else
        {
            ConnectSubStatusText.Text = message ?? "";
        }

        ConnectSubStatusText.Foreground = (Brush)FindResource(state switch
        {
            ConnectionState.Connected => "SuccessBrush",
            ConnectionState.Error => "ErrorBrush",
            _ => "MutedBrush"
        });
    }

    private void ResetConnectionUi()
    {
        // The next successful connection sends its own connection event.
        _connectionEventSent = false;
        ShowOutputIp(null);
        _connectionViewModel.DownloadSpeed = FormatBytes(0) + "/s";
        _connectionViewModel.UploadSpeed = FormatBytes(0) + "/s";
        _downloadGraphSamples.Clear();
        _uploadGraphSamples.Clear();
        DrawTrafficGraph();
    }

    private void ShowOutputIp(string? outputIp)
    {
        _currentOutputIp = outputIp;
        OutputIpText.Text = FormatResource("App.OutputIpFormat",
            string.IsNullOrWhiteSpace(outputIp) ? GetString("App.NotAvailableValue") : outputIp);
    }

    private void ConnectionService_StatusChanged(object? sender, ConnectionStatus status)
    {
        // The service raises this on whichever thread it runs on; controls are touched on the UI
        // thread only.
        _ = Dispatcher.InvokeAsync(() => ApplyConnectionStatusAsync(status));
    }

    private async Task ApplyConnectionStatusAsync(ConnectionStatus status)
    {
        // A connected session that ends without DisconnectAsync (engine exit, automatic recovery)
        // is accounted for as DisconnectAsync does. DisconnectAsync and ShutdownAsync stop the
        // timer first, so their sessions are not counted twice.
        if (status.State != VpnConnectionState.Connected &&
            _connectionState == ConnectionState.Connected &&
            _trafficTimer?.IsEnabled == true)
        {
            StopTrafficMonitoring();
            QueueCurrentTrafficDelta();
            RecordConnectionHistory();
            _ = FlushTrafficOutboxAsync();
        }

        switch (status.State)
        {
            case VpnConnectionState.Connected:
                SetConnectionState(ConnectionState.Connected);
                ShowOutputIp(status.OutputIp);
                await StartTrafficMonitoringAsync();
                // A recovered tunnel is the same connection, so the event is sent once until the
                // UI is reset.
                if (!_connectionEventSent && _selectedProfile is { } profile)
                {
                    _connectionEventSent = true;
                    _ = ReportConnectionEventAsync(profile);
                }
                break;
            case VpnConnectionState.Connecting:
                SetConnectionState(ConnectionState.Connecting, LocalizeRuntimeText(status.Message));
                break;
            case VpnConnectionState.Disconnecting:
                ConnectStatusText.Text = LocalizeRuntimeText(status.Stage);
                break;
            case VpnConnectionState.Error:
                StopTrafficMonitoring();
                ResetConnectionUi();
                SetConnectionState(ConnectionState.Error, LocalizeRuntimeText(
                    string.IsNullOrWhiteSpace(status.Message) ? status.Stage : status.Message));
                break;
            default:
                StopTrafficMonitoring();
                ResetConnectionUi();
                SetConnectionState(ConnectionState.Disconnected);
                break;
        }
    }

    private async Task ReportConnectionEventAsync(ServerProfile profile)
    {
        try
        {
            await _connectionTelemetry.ReportSuccessfulConnectionAsync(profile.Id, profile.Protocol, Guid.NewGuid());
        }
        catch
        {
            // Telemetry never affects the connection.
        }
    }

    /// <summary>
    /// Measures the TCP connect time to the profile's host and port, stores it with the
    /// reachability on the profile and returns it; null when the server does not answer within
    /// three seconds.
    /// </summary>
    private static async Task<long?> ProbeServerAsync(ServerProfile profile)
    {
        profile.PingMs = null;
        profile.IsReachable = false;
        if (string.IsNullOrWhiteSpace(profile.Host) || profile.Port is <= 0 or > 65535)
        {
            return null;
        }

        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var stopwatch = Stopwatch.StartNew();
            await client.ConnectAsync(profile.Host, profile.Port, timeout.Token);
            profile.PingMs = stopwatch.ElapsedMilliseconds;
            profile.IsReachable = true;
        }
        catch
        {
        }

        return profile.PingMs;
    }
}
