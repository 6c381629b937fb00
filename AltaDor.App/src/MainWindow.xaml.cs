/*
 * Runs the VPN client's main window: the constructor loads settings and the stored session, then
 * shows either the login view or the home view, and once the window has loaded it checks for a
 * mandatory update before loading the account, servers and campaigns. Activation and silent
 * reactivation send an activation code plus device identity to the API for a token, which is
 * persisted through SessionStore. Account loading retries once through reactivation on recoverable
 * auth errors, and server loading filters profiles, restores the previous choice and may
 * auto-connect. Network changes trigger a debounced server refresh. Closing goes either to the
 * tray or through ShutdownAsync, which stops timers, queues traffic, disconnects and disposes
 * services before ending the application.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using AltaDor.App.ViewModels;
using AltaDor.Core.Api;
using AltaDor.Core.Models;
using AltaDor.Core.Security;
using AltaDor.Vpn.Connection;
using WpfPoint = System.Windows.Point;
using FormsToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace AltaDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// One API client for the whole window; ShutdownAsync disposes it, so nothing should call it
    /// after shutdown has begun.
    /// </summary>
    private readonly ApiClient _apiClient = new();
    private readonly List<ServerProfile> _profiles = [];
    /// <summary>
    /// Separate HttpClient whose requests give up after 15 seconds.
    /// </summary>
    private readonly HttpClient _campaignImageClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Keys are compared ignoring case, so keys differing only in letter case share one cached
    /// image.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _campaignImageCache = new(StringComparer.OrdinalIgnoreCase);
    private List<CampaignInfo> _homeCampaigns = [];
    /// <summary>
    /// A set, so each integer is recorded once; adding a value already present has no effect.
    /// </summary>
    private readonly HashSet<int> _shownNotificationCampaigns = [];
    private readonly ClientTelemetryService _connectionTelemetry = new();
    private AppSettings _settings = new();
    /// <summary>
    /// The constructor subscribes to StatusChanged; ShutdownAsync disconnects it under a 5-second
    /// token and then disposes it.
    /// </summary>
    private readonly ConnectionService _connectionService = new();
    private readonly UpdateService _updateService = new();
    private readonly ConnectionViewModel _connectionViewModel = new();
    private CampaignInfo? _homeCampaign;
    private int _campaignImageGeneration;
    private int _homeCampaignIndex;
    private WpfPoint? _campaignDragStart;
    private bool _campaignDragConsumed;
    private DispatcherTimer? _campaignTimer;
    private CancellationTokenSource? _networkRefreshDebounce;
    private DetectedOperatorInfo? _detectedOperator;
    private bool _sidebarCollapsed;
    private SplitRouteRule? _editingSplitRouteRule;
    /// <summary>
    /// Starts true and stays true until the constructor has applied language, fonts, settings
    /// controls and version labels.
    /// </summary>
    private bool _loadingLanguage = true;
    /// <summary>
    /// A null or blank token means logged out: LoadAccountAndServersAsync, LoadServersAsync and
    /// ScheduleNetworkServerRefresh all return early in that case.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Kept so TrySilentReactivationAsync can get a fresh token without asking the user again.
    /// </summary>
    private string? _activationCode;
    private SubscriptionInfo? _subscription;
    private ServerProfile? _selectedProfile;
    private bool _connectionEventSent;
    private string? _currentOutputIp;
    private TrayIconManager? _trayIcon;
    /// <summary>
    /// Set only by ShutdownAsync, so a close that it starts is not turned into hide-to-tray by
    /// OnClosing.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Makes ShutdownAsync run once and lets OnClosing pass straight through while the application
    /// is shutting down.
    /// </summary>
    private bool _shutdownInProgress;
    /// <summary>
    /// Set once ShutdownAsync has disposed the tray icon, so OnClosed does not dispose it a second
    /// time.
    /// </summary>
    private bool _cleanupCompleted;
    /// <summary>
    /// Read after CheckMandatoryUpdateAsync; when true, the Loaded handler skips loading the
    /// account, servers and campaigns.
    /// </summary>
    private bool _forceUpdateRequired;
    private UpdateInfo? _availableUpdate;
    private string? _downloadedInstallerPath;
    private DispatcherTimer? _trafficTimer;
    private long _lastUplinkBytes;
    private long _lastDownlinkBytes;
    private DateTime _lastTrafficSampleAt;
    private DateTime _lastSubscriptionCheckAt = DateTime.MinValue;
    private DateTime _lastTrafficReportAt = DateTime.MinValue;
    /// <summary>
    /// Initial and maximum count of 1, so only one caller can hold it at a time.
    /// </summary>
    private readonly SemaphoreSlim _trafficReportGate = new(1, 1);
    private ConnectionState _connectionState = ConnectionState.Disconnected;
    private readonly Queue<double> _downloadGraphSamples = [];
    private readonly Queue<double> _uploadGraphSamples = [];
    private const int TrafficGraphSampleCount = 45;
    /// <summary>
    /// Cancelled by ShutdownAsync before it disconnects.
    /// </summary>
    private CancellationTokenSource? _connectionCancellation;
    private bool _quotaDisconnectInProgress;
    /// <summary>
    /// Copied from settings at startup; while set, LoadServersAsync never starts an auto-connect.
    /// </summary>
    private bool _quotaExhaustedLock;
    private long _sessionTrafficBaseline;
    private long? _remainingTrafficAtConnectionStart;
    private bool _subscriptionRefreshInProgress;
    private string? _trafficSessionId;
    private string? _trafficSessionStartedAt;
    private int _trafficSequence;
    private long _lastReportedUploadBytes;
    private long _lastReportedDownloadBytes;
    private long _latestUploadBytes;
    private long _latestDownloadBytes;
    private long _trafficBaselineUploadBytes;
    private long _trafficBaselineDownloadBytes;
    private bool _loadingSettingsControls;

    public MainWindow()
    {
        // Set again before InitializeComponent so the flag stays true through the whole setup
        // below and is cleared only when setup ends.
        _loadingLanguage = true;
        InitializeComponent();
        DataContext = _connectionViewModel;
        SetConnectionState(ConnectionState.Disconnected);
        SetActiveNav(HomeNavButton);
        // Settings are loaded after the disconnected state and home navigation are set, then drive
        // the language, font and control values.
        _settings = AppSettingsStore.Load();
        _quotaExhaustedLock = _settings.QuotaExhaustedLock;
        LocalizationManager.Apply(_settings.Language, this);
        ApplyLanguageFont(_settings.Language);
        ApplySettingsToControls();
        CurrentVersionText.Text = AppInfo.Version;
        VersionText.Text = $"AltaDor VPN  •  {AppInfo.Version}";
        RefreshVersionLabels();
        _loadingLanguage = false;

        // The tray icon and event handlers are attached only after the settings are in place.
        _trayIcon = new TrayIconManager(this);
        _connectionService.StatusChanged += ConnectionService_StatusChanged;
        StateChanged += MainWindow_StateChanged;
        // NetworkChange events are static and keep this window referenced until they are removed,
        // which both ShutdownAsync and OnClosed do.
        NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        var session = SessionStore.Load();

        // A stored session is used only when it is marked activated and its token is not blank;
        // otherwise the login view is shown.
        if (session.Activated && !string.IsNullOrWhiteSpace(session.Token))
        {
            _token = session.Token;
            _activationCode = session.ActivationCode;
            ShowHome();
            // The update check is awaited first; the traffic outbox flush is fire-and-forget,
            // while account/servers and then campaigns are awaited in that order.
            Loaded += async (_, _) =>
            {
                await CheckMandatoryUpdateAsync();

                if (!_forceUpdateRequired)
                {
                    _ = FlushTrafficOutboxAsync();
                    await LoadAccountAndServersAsync();
                    await LoadWindowsCampaignsAsync();
                }
            };
        }
        else
        {
            ShowLogin();
        }

        // Wire deep-link handling.
        var startupUri = DeepLinkManager.ExtractDeepLinkArg(Environment.GetCommandLineArgs());
        if (startupUri is not null)
        {
            // Runs after the session decision, so a link carrying an activation code switches even
            // an activated user back to the login view with that code filled in.
            ApplyDeepLink(startupUri);
        }

        // Later links are run through Dispatcher.Invoke because ApplyDeepLink touches controls and
        // must run on the window's dispatcher thread.
        DeepLinkManager.LinkReceived += uri => Dispatcher.Invoke(() => ApplyDeepLink(uri));
    }

    /// <summary>
    /// Always brings the window forward, even when it is hidden in the tray; only a link with a
    /// non-blank activation code also switches to login and places the caret after the code.
    /// </summary>
    private void ApplyDeepLink(string uriText)
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();

        var code = DeepLinkManager.ExtractActivationCode(uriText);
        if (!string.IsNullOrWhiteSpace(code))
        {
            ShowLogin();
            ActivationCodeTextBox.Text = code;
            ActivationCodeTextBox.CaretIndex = code.Length;
        }
    }

    /// <summary>
    /// Stores the current UI language before closing; any failure while writing is swallowed so
    /// that closing is never blocked.
    /// </summary>
    private void SaveSettingsBeforeExit()
    {
        try
        {
            _settings.Language = LocalizationManager.CurrentLanguage;
            AppSettingsStore.Save(_settings);
        }
        catch
        {
            // Keep exit resilient even if settings cannot be written.
        }
    }

    /// <summary>
    /// Settings are saved on every close attempt, including ones later cancelled to the tray.
    /// During shutdown the close always proceeds; otherwise, with CloseToTray on, the close is
    /// cancelled and the window hidden with a balloon tip.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        SaveSettingsBeforeExit();
        if (_shutdownInProgress)
        {
            base.OnClosing(e);
            return;
        }

        if (!_allowClose && _settings.CloseToTray)
        {
            e.Cancel = true;
            Hide();

            _trayIcon?.ShowBalloon(
                "AltaDor VPN",
                GetString("App.TrayActive"),
                FormsToolTipIcon.Info);
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// With MinimizeToTray on, a minimized window is also hidden, so it only comes back through the
    /// tray or a deep link.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && _settings.MinimizeToTray)
        {
            Hide();
            _trayIcon?.ShowBalloon(
                "AltaDor VPN",
                GetString("App.TrayMinimized"),
                FormsToolTipIcon.Info);
        }
    }

    public void ToggleConnectionFromTray()
    {
        // Tray toggling reuses the connect button's click handler, so both paths follow the same
        // connect and disconnect logic.
        ConnectButton_Click(ConnectButton, new RoutedEventArgs());
    }

    public void ExitApplication()
    {
        // Fire-and-forget; ShutdownAsync always ends by shutting down the application, so nothing
        // needs to wait on it here.
        _ = ShutdownAsync();
    }

    private async void ExitNavButton_Click(object sender, RoutedEventArgs e)
    {
        await ShutdownAsync();
    }

    private async Task ShutdownAsync()
    {
        // Guard against reentry: the tray exit, the exit button and repeated clicks all share one
        // shutdown.
        if (_shutdownInProgress)
        {
            return;
        }

        _shutdownInProgress = true;
        // Set before any await so that the close raised by Application.Shutdown passes OnClosing
        // without being sent to the tray.
        _allowClose = true;

        try
        {
            _trafficTimer?.Stop();
            _campaignTimer?.Stop();
            _networkRefreshDebounce?.Cancel();
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
            _connectionCancellation?.Cancel();

            // The 5-second token bounds only DisconnectAsync; DisposeAsync below has its own
            // 5-second limit.
            using var shutdownCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (_connectionState == ConnectionState.Connected)
            {
                try
                {
                    // Waits at most 400 ms for a final traffic reading, then queues the delta, so
                    // a connected session's last usage is recorded without delaying exit for long.
                    await Task.WhenAny(CaptureLatestTrafficAsync(), Task.Delay(400));
                    QueueCurrentTrafficDelta();
                }
                catch
                {
                    // Local traffic accounting must never block application shutdown.
                }
            }
            try
            {
                await _connectionService.DisconnectAsync(shutdownCts.Token);
            }
            catch
            {
                // Shutdown must never prevent tray/process cleanup.
            }

            _trayIcon?.Dispose();
            _trayIcon = null;
            _updateService.Dispose();
            _apiClient.Dispose();
            try
            {
                // DisposeAsync is cut off after 5 seconds by WaitAsync; the timeout exception is
                // swallowed like any other failure.
                await _connectionService.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch
            {
            }
            _cleanupCompleted = true;
        }
        finally
        {
            // In finally so the application shuts down even if an unguarded step above throws.
            System.Windows.Application.Current.Shutdown();
        }
    }

    private void NetworkChange_NetworkAddressChanged(object? sender, EventArgs e)
    {
        ScheduleNetworkServerRefresh();
    }

    private void NetworkChange_NetworkAvailabilityChanged(
        object? sender,
        NetworkAvailabilityEventArgs e)
    {
        ScheduleNetworkServerRefresh();
    }

    /// <summary>
    /// Debounce: each network event cancels the pending refresh and starts a new 1500 ms wait. For
    /// example, three events within one second cause a single LoadServersAsync, 1.5 s after the
    /// last event. Nothing is scheduled while logged out.
    /// </summary>
    private void ScheduleNetworkServerRefresh()
    {
        // Only refresh while logged in
        if (string.IsNullOrWhiteSpace(_token)) return;

        // Cancel any pending refresh
        _networkRefreshDebounce?.Cancel();

        var cts = new CancellationTokenSource();
        _networkRefreshDebounce = cts;

        // Queued onto the window's dispatcher so the wait and LoadServersAsync, which updates
        // controls, run on the UI thread.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // Wait 1500ms so the network can settle
                await Task.Delay(1500, cts.Token);

                // The token is checked again because the user may have logged out during the
                // delay.
                if (!cts.IsCancellationRequested && !string.IsNullOrWhiteSpace(_token))
                {
                    await LoadServersAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // New event arrived — this refresh was superseded, that's expected
            }
            catch
            {
                // Any other error is silently ignored:
                // the existing server list is kept and user is not disrupted
            }
        });
    }
    /// <summary>
    /// Repeats the timer stops and event removals for closes that did not come through
    /// ShutdownAsync; the tray icon is disposed here only when ShutdownAsync has not already done
    /// so.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _trafficTimer?.Stop();
        _campaignTimer?.Stop();
        _networkRefreshDebounce?.Cancel();
        NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
        if (!_cleanupCompleted)
        {
            _trayIcon?.Dispose();
            _trayIcon = null;
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Only non-empty clipboard text, trimmed, replaces the field's contents; any clipboard
    /// exception leaves the field as it was.
    /// </summary>
    private void PasteActivationCodeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText())
            {
                return;
            }

            var text = System.Windows.Clipboard.GetText().Trim();
            if (text.Length == 0)
            {
                return;
            }

            ActivationCodeTextBox.Text = text;
            ActivationCodeTextBox.CaretIndex = text.Length;
            ActivationCodeTextBox.Focus();
        }
        catch
        {
            // Clipboard access may fail on locked systems; leave textbox unchanged.
        }
    }

    /// <summary>
    /// Codes shorter than 4 characters after trimming are rejected without a request. The button is
    /// disabled while the request runs and restored in finally, whatever the outcome.
    /// </summary>
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var code = ActivationCodeTextBox.Text.Trim();

        if (code.Length < 4)
        {
            StatusText.Text = GetString("App.ActivationInvalid");
            return;
        }

        ActivateButton.IsEnabled = false;
        ActivateButton.Content = GetString("App.Checking");
        StatusText.Text = "";

        try
        {
            // The device key and installation id come from DeviceManager, so the server sees the
            // same device identity on every activation.
            var device = DeviceManager.LoadOrCreate();

            var request = new ActivationRequest
            {
                Code = code,
                DeviceKey = device.DeviceKey,
                InstallationId = device.InstallationId,
                DeviceName = Environment.MachineName
            };

            var result = await _apiClient.ActivateAsync(request);

            // A failed result or a blank token counts as a failure; the server message is
            // sanitized, with a localized fallback.
            if (!result.Success || string.IsNullOrWhiteSpace(result.Token))
            {
                StatusText.Text = UserMessageSanitizer.Sanitize(result.Message, GetString("App.ActivationFailed"));
                return;
            }

            _token = result.Token;
            // The token and code are persisted before the view changes. A subscription in the
            // response is applied with renewal unlock allowed; without one the old subscription is
            // cleared.
            SessionStore.SaveActivated(_token, code);
            _activationCode = code;
            ShowHome();
            if (result.Data?.Subscription is not null)
            {
                ApplyAuthoritativeSubscription(result.Data.Subscription, allowRenewalUnlock: true);
            }
            else
            {
                _subscription = null;
                ApplySubscription();
            }

            await LoadServersAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = UserMessageSanitizer.Sanitize(ex.Message, GetString("App.ActivationInternetFailed"));
        }
        finally
        {
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = GetString("App.Activation");
        }
    }

    /// <summary>
    /// Recoverable means one of three token error codes, or a message containing a fixed
    /// non-English phrase or "token version", ignoring case. For example, error code null with
    /// message "Token Version mismatch" returns true.
    /// </summary>
    private static bool IsRecoverableAuthError(string? errorCode, string? message = null)
    {
        return errorCode is "TOKEN_REVOKED" or "INVALID_TOKEN" or "TOKEN_VERSION_MISMATCH"
               || (!string.IsNullOrWhiteSpace(message)
                   && (message.Contains("نسخه توکن نامعتبر", StringComparison.OrdinalIgnoreCase)
                       || message.Contains("token version", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Sends the same request as ActivateButton_Click but with the stored code and no UI changes.
    /// Any failure, blank token or exception returns false; on success the new token is stored and
    /// persisted.
    /// </summary>
    private async Task<bool> TrySilentReactivationAsync()
    {
        if (string.IsNullOrWhiteSpace(_activationCode))
        {
            return false;
        }

        try
        {
            var device = DeviceManager.LoadOrCreate();

            var request = new ActivationRequest
            {
                Code = _activationCode,
                DeviceKey = device.DeviceKey,
                InstallationId = device.InstallationId,
                DeviceName = Environment.MachineName
            };

            var result = await _apiClient.ActivateAsync(request);

            if (!result.Success || string.IsNullOrWhiteSpace(result.Token))
            {
                return false;
            }

            _token = result.Token;
            SessionStore.SaveActivated(_token, _activationCode);
            if (result.Data?.Subscription is not null)
            {
                ApplyAuthoritativeSubscription(result.Data.Subscription, allowRenewalUnlock: true);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task LoadAccountAndServersAsync()
    {
        if (string.IsNullOrWhiteSpace(_token))
        {
            return;
        }

        try
        {
            var accountResult = await _apiClient.GetStatusAsync(_token);

            // A missing subscription is treated the same as a failed call.
            if (!accountResult.Success || accountResult.Data?.Subscription is null)
            {
                var recoverable = IsRecoverableAuthError(accountResult.Error?.Code, accountResult.Message);

                if (recoverable)
                {
                    // The recoverable flag is overwritten with the reactivation result, so it is
                    // true afterwards only if a new token was obtained.
                    recoverable = await TrySilentReactivationAsync();
                }

                if (recoverable)
                {
                    // Calls itself again with the new token to reload the account from scratch.
                    await LoadAccountAndServersAsync();
                    return;
                }

                // Rechecked from the original error, because the flag above now holds the
                // reactivation result; reaching this with true means reactivation failed.
                if (IsRecoverableAuthError(accountResult.Error?.Code, accountResult.Message))
                {
                    // Local token invalid — clear session and ask for code
                    SessionStore.Clear();
                    // The session, quota lock, token, code, subscription, profiles and selection
                    // are all cleared and the login view is shown with a fixed message.
                    ClearQuotaExhaustedLock();

                    _token = null;
                    _activationCode = null;
                    _subscription = null;
                    _profiles.Clear();
                    _selectedProfile = null;
                    ActivationCodeTextBox.Clear();
                    // Set to a fixed message, not a localized one.
                    StatusText.Text = "نشست قبلی معتبر نیست. لطفاً کد اشتراک را دوباره وارد کنید.";
                    ShowLogin();
                    return;
                }

                // Non-auth failures keep the current session and only warn the user.
                System.Windows.MessageBox.Show(
                    UserMessageSanitizer.Sanitize(accountResult.Message, GetString("App.AccountFailed")),
                    "AltaDor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            ApplyAuthoritativeSubscription(accountResult.Data.Subscription, allowRenewalUnlock: true);

            await LoadServersAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                UserMessageSanitizer.Sanitize(ex.Message, GetString("App.DataFailed")),
                "AltaDor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task LoadServersAsync()
    {
        if (string.IsNullOrWhiteSpace(_token))
        {
            return;
        }

        try
        {
            // Disabled while the list reloads and re-enabled in finally, even after an error.
            PingAllButton.IsEnabled = false;

            var response = await _apiClient.GetConfigsAsync(_token);

            // A failed response is thrown so the catch below shows it in the server panel.
            if (!response.Success)
            {
                throw new InvalidOperationException(
                    UserMessageSanitizer.Sanitize(response.Message, GetString("App.ServersFailed")));
            }

            _detectedOperator = response.Data?.DetectedOperator;

            var configs = ServerProfileFactory.CreateProfiles(response.Data?.Configs ?? []);
            // With a matched operator, only profiles whose CacheKey equals the trimmed, lowercased
            // operator key are kept; a key of " Abc " becomes "abc". Otherwise only smart profiles
            // and the "general-fast" profile remain.
            if (_detectedOperator?.Matched == true)
            {
                var operatorKey = _detectedOperator.Key?.Trim().ToLowerInvariant();
                configs = configs
                    .Where(p => string.Equals(p.CacheKey, operatorKey, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            else
            {
                configs = configs.Where(p => p.IsSmart || p.CacheKey == "general-fast").ToList();
            }

            // The current in-memory selection takes priority; the persisted settings are used only
            // when nothing is selected yet.
            var previousId = _selectedProfile?.Id ?? _settings.SelectedServerId;
            var previousName = _selectedProfile?.Name ?? _settings.SelectedServerName;
            var previousCountry = _selectedProfile?.CountryCode ?? _settings.SelectedServerCountryCode;

            _profiles.Clear();
            _profiles.AddRange(configs);

            // With SmartLocation on, the profile with the lowest PingMs among those already pinged
            // is picked, or the first profile if none has a ping. Otherwise the previous choice is
            // matched by id, then name, then country code, and blank previous values skip their
            // step. An empty list leaves the selection null.
            _selectedProfile = _settings.SmartLocation
                ? _profiles
                    .Where(p => p.PingMs.HasValue)
                    .OrderBy(p => p.PingMs)
                    .FirstOrDefault() ??

                  _profiles.FirstOrDefault()
                : _profiles.FirstOrDefault(p =>
                    !string.IsNullOrWhiteSpace(previousId) &&
                    string.Equals(p.Id, previousId, StringComparison.OrdinalIgnoreCase)) ??

                  _profiles.FirstOrDefault(p =>
                    !string.IsNullOrWhiteSpace(previousName) &&
                    string.Equals(p.Name, previousName, StringComparison.OrdinalIgnoreCase)) ??

                  _profiles.FirstOrDefault(p =>
                    !string.IsNullOrWhiteSpace(previousCountry) &&
                    string.Equals(p.CountryCode, previousCountry, StringComparison.OrdinalIgnoreCase)) ??

                  _profiles.FirstOrDefault();

            // The choice is persisted before rendering, so the next load can restore it.
            PersistSelectedServer();

            RenderServerGroups();
            ApplySelectedServer();

            // Auto-connect needs the setting on, a selected profile, no quota lock, a subscription
            // that is not exhausted and a disconnected state. Because network refreshes also come
            // through here, a network change can start a connection while disconnected.
            if (_settings.AutoConnect &&
                _selectedProfile is not null &&
                !_quotaExhaustedLock &&
                !IsSubscriptionExhausted() &&
                _connectionState == ConnectionState.Disconnected)
            {
                ConnectButton_Click(ConnectButton, new System.Windows.RoutedEventArgs());
            }
        }
        catch (Exception ex)
        {
            // On any failure the server panel shows only the sanitized error. An error raised
            // before the list is replaced keeps the earlier profiles in memory.
            ServerGroupsPanel.Children.Clear();
            ServerGroupsPanel.Children.Add(new TextBlock
            {
                Text = UserMessageSanitizer.Sanitize(ex.Message, GetString("App.ServerListFailed")),
                Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            });
        }
        finally
        {
            PingAllButton.IsEnabled = true;
        }
    }
}
