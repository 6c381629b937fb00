/*
 * Builds the main window's status, log, language, update and settings behaviour, with event
 * handlers reading from and writing back to the shared `_settings` object through
 * `AppSettingsStore`. Log text from the connection service is sanitized against a list of
 * protected hosts before it reaches the clipboard or the log viewer. The update flow either offers
 * an optional download or, when `UpdateService.IsUpdateRequired` says so, locks navigation,
 * downloads at once and leaves only the install step open. `_loadingSettingsControls` and
 * `_loadingLanguage` are raised while code fills controls, so the change handlers skip their save
 * and re-apply work during that fill.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Windows.Threading;
using AltaDor.Core.Api;
using AltaDor.Core.Models;
using AltaDor.Core.Security;
using AltaDor.Vpn.Windows;

namespace AltaDor.App;

public partial class MainWindow
{
    /// <summary>
    /// Reduces a multi-line message to its first non-blank line that does not start with "===",
    /// which skips the section headers that RefreshLogButton_Click writes. Blank input, or input
    /// whose lines are all blank or headers, returns the fallback.
    /// </summary>
    private static string ToSingleLineStatus(string message, string fallback)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return fallback;
        }

        var line = message
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)
                && !line.StartsWith("===", StringComparison.Ordinal));

        if (string.IsNullOrWhiteSpace(line))
        {
            return fallback;
        }

        // Caps the result at 95 characters: a 100-character line keeps its first 94 characters
        // plus the ellipsis, while a line of exactly 95 is returned unchanged.
        return line.Length <= 95 ? line : line[..94] + "…";
    }

    /// <summary>
    /// Yields lazily, so `_selectedProfile` is read each time the sequence is enumerated rather
    /// than when it is created. The selected host may be null, which is why the element type is
    /// nullable.
    /// </summary>
    private IEnumerable<string?> GetProtectedLogHosts()
    {
        yield return _selectedProfile?.Host;
        foreach (var host in ApiEndpointRegistry.StaticEndpoints)
        {
            yield return host;
        }

        yield return UpdateService.UpdateManifestUrl;
    }

    private string SanitizeVisibleLog(string? value)
    {
        return UserMessageSanitizer.SanitizeLog(value, GetProtectedLogHosts());
    }

    private static string LimitLogForViewer(string text, int maxLines)
    {
        var lines = text.Split(["\r\n", "\n"], StringSplitOptions.None);
        return lines.Length <= maxLines
            ? text
            : string.Join(Environment.NewLine, lines[^maxLines..]);
    }

    private void CopyLogButton_Click(object sender, RoutedEventArgs e)
    {
        // When the core log is blank, copies whatever the viewer already shows, which is either
        // sanitized text or the no-logs placeholder. Otherwise both raw logs are joined first and
        // sanitized in one pass.
        var text = string.IsNullOrWhiteSpace(_connectionService.XrayLog)
            ? RuntimeLogTextBox.Text
            : SanitizeVisibleLog(_connectionService.XrayLog + Environment.NewLine + _connectionService.TunLog);

        if (string.IsNullOrWhiteSpace(text))
        {
            text = GetString("App.NoLogs");
        }

        Clipboard.SetText(text);
        SettingsStatusText.Foreground = (Brush)FindResource("SuccessBrush");
        SettingsStatusText.Text = GetString("App.ReportCopied");
    }

    private void RefreshLogButton_Click(object sender, RoutedEventArgs e)
    {
        var xrayText = SanitizeVisibleLog(_connectionService.XrayLog);
        var tunText = SanitizeVisibleLog(_connectionService.TunLog);

        // The "===" headers written here are the lines that ToSingleLineStatus skips.
        RuntimeLogTextBox.Text = string.IsNullOrWhiteSpace(xrayText) && string.IsNullOrWhiteSpace(tunText)
            ? GetString("App.NoLogs")
            : $"=== {GetString("App.LogConnectionCore")} ==={Environment.NewLine}" +
              $"{xrayText}{Environment.NewLine}=== {GetString("App.LogTunnel")} ==={Environment.NewLine}{tunText}";
        RuntimeLogTextBox.ScrollToEnd();
    }

    /// <summary>
    /// Handles the login screen's picker. It saves without a try/catch and defaults to "en" when an
    /// item has no tag, while the settings picker below defaults to "fa".
    /// </summary>
    private void LoginLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingLanguage || LoginLanguageComboBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        var language = item.Tag?.ToString() ?? "en";
        _settings.Language = language;
        AppSettingsStore.Save(_settings);
        LocalizationManager.Apply(language, this);
        ApplyLanguageFont(language);
    }

    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingLanguage || LanguageComboBox.SelectedItem is not ComboBoxItem selected)
        {
            return;
        }

        var language = selected.Tag?.ToString() ?? "fa";
        _settings.Language = language;
        try
        {
            AppSettingsStore.Save(_settings);
            // Reloads the saved settings so later code works with the stored copy, then puts the
            // chosen language back on that copy.
            _settings = AppSettingsStore.Load();
            _settings.Language = language;
        }
        catch (Exception ex)
        {
            SettingsStatusText.Foreground = (Brush)FindResource("ErrorBrush");
            SettingsStatusText.Text = FormatResource("App.SettingsSaveFailed",
                UserMessageSanitizer.Sanitize(ex.Message, "Unknown error"));
            return;
        }

        LocalizationManager.Apply(language, this);
        ApplyLanguageFont(language);
        // After the window's resources change, the tray menu and the texts built in code are
        // rebuilt, because those strings were captured under the old language.
        _trayIcon?.RefreshMenu();
        UpdateLocalizedRuntimeTexts();
    }

    private void ApplyLanguageFont(string language)
    {
        // Only "fa" gets the Vazir font, loaded from the application package; every other language
        // uses Segoe UI.
        FontFamily = language == "fa"
            ? new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Vazir")
            : new FontFamily("Segoe UI");
        FontWeight = FontWeights.Normal;
    }

    /// <summary>
    /// Replaces known status phrases, matched without regard to case, with their text in the
    /// current language; null or blank input gives "". The dictionary, and every GetString lookup
    /// in it, is rebuilt on each call.
    /// </summary>
    private static string LocalizeRuntimeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var text = value;
        foreach (var pair in new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["هسته اتصال متوقف شد"] = GetString("App.Disconnected"),
            ["اختلال هسته اتصال"] = GetString("App.ConnectionError"),
            ["آماده\u200Cسازی موتور اتصال"] = GetString("App.PreparingConnection"),
            ["در حال قطع اتصال"] = GetString("App.Disconnecting"),
            ["اتصال قطع شد"] = GetString("App.Disconnected"),
            ["خطای اتصال"] = GetString("App.ConnectionError"),
            ["اتصال برقرار شد"] = GetString("App.Connected"),
            ["اتصال کامل برقرار شد"] = GetString("App.Connected"),
            ["اتصال System Proxy برقرار شد."] = GetString("App.Connected"),
            ["Full Tunnel متصل شد"] = GetString("App.Connected"),
            ["DNS Secure متصل شد"] = GetString("App.Connected"),
            ["System Proxy متصل شد"] = GetString("App.Connected"),
            ["متصل شد"] = GetString("App.Connected"),
            ["هسته اتصال سالم است."] = GetString("App.ConnectionActive"),
            ["هسته ارتباط متوقف شده است."] = GetString("App.Disconnected"),
            ["هسته TUN متوقف شده است."] = GetString("App.Disconnected"),
            ["پورت SOCKS پاسخ نمی\u200Cدهد."] = GetString("App.ConnectionError"),
        })
        {
            // Replacements run in enumeration order. Some keys contain shorter keys that are
            // listed after them, so the longer phrase is listed first.
            text = text.Replace(pair.Key, pair.Value, StringComparison.OrdinalIgnoreCase);
        }

        return text;
    }

    private void UpdateLocalizedRuntimeTexts()
    {
        // The connect button's texts are reset only while disconnected; in any other state the
        // live status text stays as it is.
        if (_connectionState == ConnectionState.Disconnected)
        {
            ConnectStatusText.Text = GetString("App.Connect");
            ConnectSubStatusText.Text = GetString("App.Ready");
        }

        OutputIpText.Text = FormatResource("App.OutputIpFormat",
            string.IsNullOrWhiteSpace(_currentOutputIp) ? GetString("App.NotAvailableValue") : _currentOutputIp);
        ApplySubscription();
        ApplySelectedServer();
    }

    /// <summary>
    /// Formats with the invariant culture. A missing key comes back from GetString as the key
    /// itself, which is then used as the format string.
    /// </summary>
    private static string FormatResource(string key, params object?[] values)
    {
        var format = GetString(key);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, values);
    }

    /// <summary>
    /// Keeps up to three leading all-digit parts of a version. For example, "1.4.2-beta.3" splits
    /// into 1, 4, 2, beta, 3 and gives "1.4.2". "v1.2" gives no digit part, so the app's own
    /// AppInfo.Version is returned instead; null or blank input gives "—".
    /// </summary>
    private static string GetPublicVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "—";
        }

        var digitParts = value
            .Split(['.', '-', '+', '_', ' '], StringSplitOptions.RemoveEmptyEntries)
            .TakeWhile(part => part.All(char.IsDigit))
            .Take(3)
            .ToArray();

        return digitParts.Length == 0 ? AppInfo.Version : string.Join('.', digitParts);
    }

    private static string GetString(string key)
    {
        // Looks the key up in application resources and falls back to the key text, so a missing
        // entry shows up as its key rather than as null.
        return Application.Current.TryFindResource(key)?.ToString() ?? key;
    }

    private void DisplayUpdateChanges(UpdateInfo info)
    {
        UpdateChangesTextBox.Text = info.Changes.Count == 0
            ? GetString("App.NoReleaseNotes")
            : string.Join(Environment.NewLine, info.Changes.Select(change => "• " + change));
    }

    /// <summary>
    /// Runs the mandatory check: if an update is required it shows the update panel, locks the
    /// window and starts the download straight away. Any exception from the check or the UI steps
    /// is caught here and leaves the window as it is.
    /// </summary>
    private async Task CheckMandatoryUpdateAsync()
    {
        try
        {
            _availableUpdate = await _updateService.CheckAsync();
            _forceUpdateRequired = UpdateService.IsUpdateRequired(AppInfo.Version, _availableUpdate);
            if (!_forceUpdateRequired)
            {
                return;
            }

            LatestVersionText.Text = GetPublicVersion(_availableUpdate.Version);
            DisplayUpdateChanges(_availableUpdate);
            UpdateStatusText.Text = GetString("App.ForceUpdateRequired");
            ShowPanel(UpdatePanel);
            SetActiveNav(UpdateNavButton);
            SetForceUpdateUi(true);
            await DownloadMandatoryUpdateAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Also stores the flag in `_forceUpdateRequired`. Exit is among the disabled buttons. When the
    /// lock is lifted, the download button keeps whatever visibility it already had.
    /// </summary>
    private void SetForceUpdateUi(bool enabled)
    {
        _forceUpdateRequired = enabled;
        foreach (var button in new[] { HomeNavButton, ServersNavButton, SettingsNavButton, SplitTunnelNavButton, AboutNavButton, ExitNavButton })
        {
            button.IsEnabled = !enabled;
        }

        CheckUpdateButton.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        DownloadUpdateButton.Visibility = enabled ? Visibility.Collapsed : DownloadUpdateButton.Visibility;
    }

    private async Task DownloadMandatoryUpdateAsync()
    {
        if (_availableUpdate == null)
        {
            return;
        }

        UpdateStatusText.Text = GetString("App.ForceDownloading");
        UpdateProgressBar.Visibility = Visibility.Visible;

        // The Progress instance is created on the UI thread, so its callback posts back to that
        // thread and can touch controls; a value of 42.7 displays as "43".
        var progress = new Progress<double>(value =>
        {
            UpdateProgressBar.Value = value;
            UpdateStatusText.Text = string.Format(GetString("App.Downloading"), value.ToString("0"));
        });

        try
        {
            // On success the window stays locked and only the install button is offered.
            _downloadedInstallerPath = await _updateService.DownloadInstallerAsync(_availableUpdate, progress);
            UpdateStatusText.Text = GetString("App.ForceInstall");
            InstallUpdateButton.Visibility = Visibility.Visible;
            InstallUpdateButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // A failed download unlocks the window, so the user can check again or leave.
            SetForceUpdateUi(false);
            UpdateStatusText.Text = UserMessageSanitizer.Sanitize(ex.Message, GetString("App.UpdateDownloadFailed"));
        }
    }

    /// <summary>
    /// The check button is re-enabled in `finally` on every path, but in the forced case
    /// SetForceUpdateUi has already collapsed it.
    /// </summary>
    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        DownloadUpdateButton.Visibility = Visibility.Collapsed;
        InstallUpdateButton.Visibility = Visibility.Collapsed;
        UpdateStatusText.Text = GetString("App.CheckUpdate") + "...";

        try
        {
            _availableUpdate = await _updateService.CheckAsync();
            LatestVersionText.Text = GetPublicVersion(_availableUpdate.Version);
            DisplayUpdateChanges(_availableUpdate);

            // A required update takes the forced path before the newer-version test, so the
            // optional download button is never shown for it.
            if (UpdateService.IsUpdateRequired(AppInfo.Version, _availableUpdate))
            {
                SetForceUpdateUi(true);
                UpdateStatusText.Text = GetString("App.ForceUpdateRequired");
                await DownloadMandatoryUpdateAsync();
                return;
            }

            if (UpdateService.IsNewer(AppInfo.Version, _availableUpdate.Version))
            {
                UpdateStatusText.Text = string.Format(GetString("App.UpdateAvailable"), GetPublicVersion(_availableUpdate.Version));
                DownloadUpdateButton.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateStatusText.Text = GetString("App.UpToDate");
            }
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = UserMessageSanitizer.Sanitize(ex.Message, GetString("App.UpdateCheckFailed"));
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private async void DownloadUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_availableUpdate == null)
        {
            return;
        }

        DownloadUpdateButton.IsEnabled = false;
        UpdateProgressBar.Visibility = Visibility.Visible;
        UpdateProgressBar.Value = 0;

        var progress = new Progress<double>(value =>
        {
            UpdateProgressBar.Value = value;
            UpdateStatusText.Text = string.Format(GetString("App.Downloading"), value.ToString("0"));
        });

        try
        {
            _downloadedInstallerPath = await _updateService.DownloadInstallerAsync(_availableUpdate, progress);
            UpdateStatusText.Text = GetString("App.UpdateDownloaded");
            InstallUpdateButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = UserMessageSanitizer.Sanitize(ex.Message, GetString("App.UpdateDownloadFailed"));
        }
        finally
        {
            DownloadUpdateButton.IsEnabled = true;
        }
    }

    private async void InstallUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // The path is checked again at click time because the installer file may have been removed
        // since it was downloaded.
        if (string.IsNullOrWhiteSpace(_downloadedInstallerPath) || !File.Exists(_downloadedInstallerPath))
        {
            UpdateStatusText.Text = GetString("App.UpdateFileMissing");
            return;
        }

        try
        {
            InstallUpdateButton.IsEnabled = false;
            UpdateStatusText.Text = GetString("App.ForceInstall");
            // Hands the installer and this process's id to UpdateService before shutting down. If
            // any step throws, the button is enabled again so the user can retry.
            UpdateService.RunInstallerAfterExit(_downloadedInstallerPath, Environment.ProcessId);
            _allowClose = true;
            await ShutdownAsync();
        }
        catch (Exception ex)
        {
            InstallUpdateButton.IsEnabled = true;
            UpdateStatusText.Text = UserMessageSanitizer.Sanitize(ex.Message, GetString("App.UpdateDownloadFailed"));
        }
    }

    private async void SmartLocationCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettingsControls)
        {
            return;
        }

        _settings.SmartLocation = SmartLocationCheckBox.IsChecked == true;

        // Turning smart location on clears the manual server choice first. Turning it off does not
        // bring a previous choice back.
        if (_settings.SmartLocation)
        {
            _selectedProfile = null;
            _settings.SelectedServerId = "";
            _settings.SelectedServerName = "";
            _settings.SelectedServerCountryCode = "";
            ApplySelectedServer();

            // At most eight probes run at once. Each probe writes its ping into the profile it
            // belongs to, and the random pick reads those values only after all probes finish.
            var semaphore = new SemaphoreSlim(8);
            try
            {
                await Task.WhenAll(_profiles.Select(async p =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        p.PingMs = await ProbeServerAsync(p);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
                SelectRandomHealthySmartServer();
                ApplySelectedServer();
            }
            finally
            {
                semaphore.Dispose();
            }
        }

        AppSettingsStore.Save(_settings);
        // The manual server list and search box are disabled while smart location is on, so the
        // two ways of choosing a server cannot both be active.
        ServerGroupsPanel.IsEnabled = !_settings.SmartLocation;
        ServerSearchTextBox.IsEnabled = !_settings.SmartLocation;
        RenderServerGroups();
    }

    /// <summary>
    /// Picks uniformly among profiles that have a ping and are reachable. With no such profile,
    /// `_selectedProfile` stays null and nothing is persisted.
    /// </summary>
    private void SelectRandomHealthySmartServer()
    {
        var candidates = _profiles
            .Where(p => p.PingMs.HasValue && p.IsReachable)
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }

        _selectedProfile = candidates[Random.Shared.Next(candidates.Count)];
        PersistSelectedServer();
    }

    private void ApplySettingsToControls()
    {
        // Raised while controls are filled, so the Changed and SelectionChanged handlers return
        // early instead of saving or marking the form dirty.
        _loadingSettingsControls = true;
        StartWithWindowsCheckBox.IsChecked = _settings.StartWithWindows;
        AutoConnectCheckBox.IsChecked = _settings.AutoConnect;
        MinimizeToTrayCheckBox.IsChecked = _settings.MinimizeToTray;
        CloseToTrayCheckBox.IsChecked = _settings.CloseToTray;
        FullTunnelModeCheckBox.IsChecked = _settings.FullTunnelMode;
        EnableSystemProxyCheckBox.IsChecked = _settings.EnableSystemProxy;
        SmartLocationCheckBox.IsChecked = _settings.SmartLocation;
        ServerGroupsPanel.IsEnabled = !_settings.SmartLocation;
        ServerSearchTextBox.IsEnabled = !_settings.SmartLocation;
        // Only "SYSTEM_PROXY" selects index 1; every other mode, including unknown ones, shows as
        // index 0.
        TrafficModeComboBox.SelectedIndex = _settings.TrafficMode.Equals("SYSTEM_PROXY", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        SocksPortTextBox.Text = _settings.SocksPort.ToString();
        HttpPortTextBox.Text = _settings.HttpPort.ToString();
        var languageIndex = _settings.Language switch
        {
            "fa" => 1,
            "ru" => 2,
            "zh" => 3,
            _ => 0,
        };
        // Suppresses both language handlers, which would otherwise save the settings and re-apply
        // localization for every index set here.
        _loadingLanguage = true;
        LanguageComboBox.SelectedIndex = languageIndex;
        if (LoginLanguageComboBox != null)
        {
            LoginLanguageComboBox.SelectedIndex = languageIndex;
        }
        _loadingLanguage = false;
        if (SaveSettingsButton != null)
        {
            // The Save button is disabled because the controls now match the stored settings.
            SaveSettingsButton.IsEnabled = false;
        }
        _loadingSettingsControls = false;
    }

    private void TrafficModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSettingsControls)
        {
            return;
        }

        // Saves the mode at once and derives both flags from it: "FULL_VPN" turns on full tunnel
        // only, "SYSTEM_PROXY" turns on the system proxy only, and any other tag turns both off.
        var mode = (TrafficModeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "FULL_VPN";
        _settings.TrafficMode = mode;
        _settings.FullTunnelMode = mode.Equals("FULL_VPN", StringComparison.OrdinalIgnoreCase);
        _settings.EnableSystemProxy = mode.Equals("SYSTEM_PROXY", StringComparison.OrdinalIgnoreCase);
        AppSettingsStore.Save(_settings);
        if (SaveSettingsButton != null)
        {
            SaveSettingsButton.IsEnabled = true;
        }
    }

    private void SettingsControl_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettingsControls)
        {
            return;
        }

        if (SaveSettingsButton != null)
        {
            SaveSettingsButton.IsEnabled = true;
        }
    }

    private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Each port must parse and lie between 1 and 65535. For example, "0" or "70000" is
        // rejected, and the two ports may not be equal, so 1080 for both fails the next check.
        if (!int.TryParse(SocksPortTextBox.Text, out var socksPort) || socksPort is <= 0 or > 65535)
        {
            SettingsStatusText.Foreground = (Brush)FindResource("ErrorBrush");
            SettingsStatusText.Text = GetString("App.InvalidSocksPort");
            return;
        }

        if (!int.TryParse(HttpPortTextBox.Text, out var httpPort) || httpPort is <= 0 or > 65535)
        {
            SettingsStatusText.Foreground = (Brush)FindResource("ErrorBrush");
            SettingsStatusText.Text = GetString("App.InvalidHttpPort");
            return;
        }

        if (socksPort == httpPort)
        {
            SettingsStatusText.Foreground = (Brush)FindResource("ErrorBrush");
            SettingsStatusText.Text = GetString("App.PortsMustDiffer");
            return;
        }

        var selectedLanguage = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()
            ?? _settings.Language
            ?? "en";

        // Builds a fresh settings object from the controls. Lists and split-route rules are copied
        // into new instances, and values with no control on this form carry over from the current
        // settings. The theme is always set to "dark".
        _settings = new AppSettings
        {
            StartWithWindows = StartWithWindowsCheckBox.IsChecked == true,
            AutoConnect = AutoConnectCheckBox.IsChecked == true,
            MinimizeToTray = MinimizeToTrayCheckBox.IsChecked == true,
            CloseToTray = CloseToTrayCheckBox.IsChecked == true,
            EnableSystemProxy = ((TrafficModeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "FULL_VPN") == "SYSTEM_PROXY",
            FullTunnelMode = ((TrafficModeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "FULL_VPN") == "FULL_VPN",
            SocksPort = socksPort,
            HttpPort = httpPort,
            Language = selectedLanguage,
            Theme = "dark",
            TrafficMode = (TrafficModeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "FULL_VPN",
            SmartLocation = _settings.SmartLocation,
            SplitTunnelMode = _settings.SplitTunnelMode,
            SplitTunnelApps = _settings.SplitTunnelApps.ToList(),
            SplitRouteRules = _settings.SplitRouteRules.Select(rule => new SplitRouteRule
            {
                Kind = rule.Kind,
                Value = rule.Value,
                Action = rule.Action,
                Description = rule.Description,
            }).ToList(),
            FavoriteServerIds = _settings.FavoriteServerIds.ToList(),
            QuotaExhaustedLock = _settings.QuotaExhaustedLock,
            QuotaLockSubscriptionId = _settings.QuotaLockSubscriptionId,
            QuotaLockTotalBytes = _settings.QuotaLockTotalBytes,
            QuotaLockExpiresAt = _settings.QuotaLockExpiresAt,
            SelectedServerId = _settings.SelectedServerId,
            SelectedServerName = _settings.SelectedServerName,
            SelectedServerCountryCode = _settings.SelectedServerCountryCode,
        };

        try
        {
            AppSettingsStore.Save(_settings);
            // Reloading and re-applying the controls disables the Save button again and shows the
            // stored values.
            _settings = AppSettingsStore.Load();
            LocalizationManager.Apply(_settings.Language, this);
            ApplyLanguageFont(_settings.Language);
            ApplySettingsToControls();
            UpdateLocalizedRuntimeTexts();
        }
        catch (Exception ex)
        {
            SettingsStatusText.Foreground = (Brush)FindResource("ErrorBrush");
            SettingsStatusText.Text = FormatResource("App.SettingsSaveFailed",
                UserMessageSanitizer.Sanitize(ex.Message, "Unknown error"));
            return;
        }

        try
        {
            // Runs only after the settings were saved, so a startup registration failure gives a
            // warning while the other settings stay saved.
            StartupManager.SetEnabled(_settings.StartWithWindows, Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location);
        }
        catch
        {
            SettingsStatusText.Foreground = (Brush)FindResource("WarningBrush");
            SettingsStatusText.Text = GetString("App.StartupPartialSave");
            return;
        }

        SettingsStatusText.Foreground = (Brush)FindResource("SuccessBrush");
        SettingsStatusText.Text = GetString("App.SettingsSaved");
    }
}
