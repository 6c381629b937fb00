/*
 * Drives the subscription display, the server list and the connect and disconnect flow of the main
 * window. Subscription data from the status API passes through ApplyAuthoritativeSubscription,
 * which merges it with the cached copy, may lift the quota lock, and then renders through
 * ApplySubscription. The server list is rebuilt from _profiles after every search change, favorite
 * toggle, row selection or ping run, and a chosen server is saved to the settings store. A connect
 * must first pass EnsureSubscriptionCanConnectAsync, then builds ConnectionOptions from settings
 * and the panel's resolver list. The quota lock is kept both in a field and in the saved settings.
 */
using AltaDor.Core.Api;
using AltaDor.Core.Models;
using AltaDor.Core.Security;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics.CodeAnalysis;
using AltaDor.Vpn.Connection;

namespace AltaDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes the cached subscription into the account texts and the premium badge, with
    /// placeholders when there is no subscription.
    /// </summary>
    private void ApplySubscription()
    {
        // With no subscription, every text gets the not-available placeholder, the code text is
        // blanked and the badge is hidden, so nothing from an earlier account stays on screen.
        if (_subscription == null)
        {
            RemainingTrafficText.Text = FormatResource("App.RemainingTrafficFormat", GetString("App.NotAvailableValue"));
            RemainingDaysText.Text = FormatResource("App.RemainingDaysFormat", GetString("App.NotAvailableValue"));
            SubscriptionCodeText.Text = string.Empty;
            PremiumBadgeImage.Visibility = Visibility.Collapsed;
            return;
        }

        // Unlimited plans show a second usage line only when a total is known. For example,
        // TotalBytes 0 shows just the unlimited label, while a positive total adds
        // remaining-of-total on a new line.
        if (_subscription.IsTrafficUnlimited)
        {
            RemainingTrafficText.Text = _subscription.TotalBytes > 0
                ? string.Join(Environment.NewLine,
                    GetString("App.UnlimitedValue"),
                    FormatResource(
                        "App.RemainingUsageOfTotalFormat",
                        FormatBytes(_subscription.RemainingBytes),
                        FormatBytes(_subscription.TotalBytes)
                    )
                )
                : GetString("App.UnlimitedValue");
        }
        else
        {
            RemainingTrafficText.Text = string.Join(
                Environment.NewLine,
                FormatResource(
                    "App.UsedTrafficFormat",
                    FormatBytes(_subscription.UsedBytes),
                    FormatBytes(_subscription.TotalBytes)
                ),
                FormatResource(
                    "App.RemainingUsageFormat",
                    FormatBytes(_subscription.RemainingBytes)
                )
            );
        }

        // Trial is detected only from Source, ignoring case. Every other source counts as premium,
        // shows the code built from Id with the MG suffix, and shows the badge.
        var isTrial = string.Equals(_subscription.Source, "trial", StringComparison.OrdinalIgnoreCase);
        SubscriptionCodeText.Text = isTrial
            ? GetString("App.SubscriptionTypeTrial")
            : FormatResource("App.SubscriptionPremiumCodeFormat", $"{_subscription.Id}MG");
        PremiumBadgeImage.Visibility = isTrial ? Visibility.Collapsed : Visibility.Visible;

        // A pending activation replaces the day count. Otherwise a null RemainingDays shows the
        // not-available text, cast to object so both branches of the ?? share one type.
        if (_subscription.ActivationPending)
        {
            RemainingDaysText.Text = GetString("App.ActivationPending");
        }
        else
        {
            RemainingDaysText.Text = FormatResource(
                "App.RemainingDaysFormat",
                (object?)_subscription.RemainingDays ?? GetString("App.NotAvailableValue")
            );
        }
    }

    /// <summary>
    /// Saves id, name and country code of the current selection to the settings store. It does
    /// nothing when no server is selected, so an earlier saved choice is kept.
    /// </summary>
    private void PersistSelectedServer()
    {
        if (_selectedProfile == null)
        {
            return;
        }

        _settings.SelectedServerId = _selectedProfile.Id;
        _settings.SelectedServerName = _selectedProfile.Name;
        _settings.SelectedServerCountryCode = _selectedProfile.CountryCode;
        AppSettingsStore.Save(_settings);
    }

    /// <summary>
    /// Shows the selected server's name and its last measured ping, or placeholders if none is
    /// selected or it has not been probed.
    /// </summary>
    private void ApplySelectedServer()
    {
        if (_selectedProfile == null)
        {
            SelectedServerNameText.Text = "—";
            SelectedServerPingText.Text = FormatResource(
                "App.SelectedServerPingFormat",
                GetString("App.NotAvailableValue")
            );
            return;
        }

        SelectedServerNameText.Text = _selectedProfile.Name;
        SelectedServerPingText.Text = FormatResource(
            "App.SelectedServerPingFormat",
            _selectedProfile.PingMs == null ? GetString("App.NotAvailableValue") : $"{_selectedProfile.PingMs} ms"
        );
    }

    /// <summary>
    /// Rebuilds the whole server list from _profiles on every call, so all groups come back
    /// collapsed.
    /// </summary>
    private void RenderServerGroups()
    {
        ServerGroupsPanel.Children.Clear();
        var search = ServerSearchTextBox.Text.Trim();
        // Sorting on favorite status before grouping puts favorites first inside each group, and
        // because GroupBy keeps the order in which keys first appear, a country holding a favorite
        // is listed before the others. An empty search keeps every profile; otherwise name or
        // country code must contain the text, ignoring case.
        foreach (var group in _profiles
            .OrderByDescending(p => _settings.FavoriteServerIds.Contains(p.Id))
            .Where(p => search.Length == 0 || p.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || p.CountryCode.Contains(search, StringComparison.OrdinalIgnoreCase))
            .GroupBy(p => p.CountryCode))
        {
            var itemsPanel = new StackPanel();
            foreach (var profile in group)
            {
                itemsPanel.Children.Add(CreateServerRow(profile));
            }

            var header = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(2, 6, 0, 6)
            };
            header.Children.Add(CountryFlagProvider.Create(group.Key));
            header.Children.Add(new TextBlock
            {
                Text = group.Key,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("PrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The count is taken after filtering, so it shows only the servers that match the
            // search.
            header.Children.Add(new TextBlock
            {
                Text = $"  ({group.Count()})",
                FontSize = 11,
                Foreground = (Brush)FindResource("MutedBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });

            var expander = new Expander
            {
                Header = header,
                Content = itemsPanel,
                IsExpanded = false,
                Foreground = (Brush)FindResource("TextBrush"),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            ServerGroupsPanel.Children.Add(new System.Windows.Controls.Border
            {
                Background = (Brush)FindResource("CardBrush"),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 35, 68)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 0, 8),
                Child = expander
            });
        }

        // An empty panel here means no profile matched the search or _profiles is empty, and a
        // single message row is shown instead.
        if (ServerGroupsPanel.Children.Count == 0)
        {
            ServerGroupsPanel.Children.Add(new TextBlock
            {
                Text = GetString("App.NoServer"),
                Foreground = (Brush)FindResource("MutedBrush"),
                Margin = new Thickness(0, 15, 0, 0)
            });
        }
    }

    /// <summary>
    /// Builds one clickable row holding the name, the ping and a favorite toggle. Each row's
    /// handlers capture its own profile.
    /// </summary>
    private Border CreateServerRow(ServerProfile profile)
    {
        var name = new TextBlock
        {
            Text = profile.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var left = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        left.Children.Add(name);
        // An unprobed server shows a dash in the muted brush; a measured one shows milliseconds in
        // the primary brush.
        var ping = new TextBlock
        {
            Text = profile.PingMs == null ? "—" : $"{profile.PingMs} ms",
            Foreground = profile.PingMs == null ? (Brush)FindResource("MutedBrush") : (Brush)FindResource("PrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };

        // The star column takes the remaining width for the name, and the two auto columns keep
        // ping and star at their natural size on the right.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var favorite = new Button
        {
            Content = _settings.FavoriteServerIds.Contains(profile.Id) ? "★" : "☆",
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = (Brush)FindResource("PrimaryBrush"),
            FontSize = 18,
            Padding = new Thickness(8, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Toggles the id in the favorites set, saves settings and re-renders, so the server moves
        // to its new place in the sorted list at once.
        favorite.Click += (_, args) =>
        {
            // Marks the routed Click as handled so elements further up the tree do not process it
            // as well.
            args.Handled = true;
            if (_settings.FavoriteServerIds.Contains(profile.Id))
                _settings.FavoriteServerIds.Remove(profile.Id);
            else
                _settings.FavoriteServerIds.Add(profile.Id);
            AppSettingsStore.Save(_settings);
            RenderServerGroups();
        };

        Grid.SetColumn(left, 0);
        Grid.SetColumn(ping, 1);
        Grid.SetColumn(favorite, 2);
        grid.Children.Add(left);
        grid.Children.Add(ping);
        grid.Children.Add(favorite);

        // The selected server gets a fixed highlight colour; all other rows use the card brush.
        var row = new Border
        {
            Background = _selectedProfile?.Id == profile.Id
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 82, 96))
                : (Brush)FindResource("CardBrush"),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 0, 3),
            Child = grid,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Clicking a row selects its server only when smart location is off; in smart mode manual
        // picks are ignored.
        row.MouseLeftButtonUp += (_, _) =>
        {
            if (_settings.SmartLocation)
            {
                return;
            }
            _selectedProfile = profile;
            PersistSelectedServer();
            // A new route always requires a deliberate new connection.
            if (_connectionState == ConnectionState.Connected)
            {
                // The disconnect runs without being awaited, so the UI updates below happen while
                // the tunnel is still closing.
                _ = DisconnectAsync();
            }
            ApplySelectedServer();
            // Re-rendering moves the highlight to the new row before the window switches to the
            // home view.
            RenderServerGroups();
            ShowHome();
        };
        return row;
    }

    /// <summary>
    /// Measures every server's ping, then refreshes the list and the selection text. The button is
    /// disabled and relabelled for the whole run and restored in finally even if a probe throws.
    /// </summary>
    private async void PingAllButton_Click(object sender, RoutedEventArgs e)
    {
        PingAllButton.IsEnabled = false;
        PingAllButton.Content = GetString("App.Testing");
        try
        {
            // At most eight probes run at once. For example, with 20 profiles the first eight
            // start at once and each later one waits until a running probe releases its slot.
            using var semaphore = new SemaphoreSlim(8);
            await Task.WhenAll(_profiles.Select(async profile =>
            {
                await semaphore.WaitAsync();
                try
                {
                    profile.PingMs = await ProbeServerAsync(profile);
                }
                finally
                {
                    semaphore.Release();
                }
            }));
            // In smart mode a server is picked again only after all pings are known, so the choice
            // uses fresh figures.
            if (_settings.SmartLocation)
            {
                SelectRandomHealthySmartServer();
            }
            RenderServerGroups();
            ApplySelectedServer();
        }
        finally
        {
            PingAllButton.IsEnabled = true;
            PingAllButton.Content = GetString("App.PingTest");
        }
    }

    // Reloads account and server data. When connected, the current traffic totals are captured
    // and queued first, and the connected state is restored afterwards.
    private async void RefreshDataButton_Click(object sender, RoutedEventArgs e)
    {
        // A refresh is refused during an attempt in progress.
        if (_connectionState == ConnectionState.Connecting)
        {
            MessageBox.Show(GetString("App.WaitConnection"), "AltaDor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The connected state is read before the reload so it can be put back once the reload
        // finishes.
        var wasConnected = _connectionState == ConnectionState.Connected;
        if (wasConnected)
        {
            await CaptureLatestTrafficAsync();
            // The flush is started but not awaited, so the reload below does not wait for the
            // usage upload.
            QueueCurrentTrafficDelta();
            FlushTrafficOutboxAsync(CancellationToken.None);
        }
        await LoadAccountAndServersAsync();
        if (wasConnected)
        {
            SetConnectionState(ConnectionState.Connected);
        }
    }

    // Re-render the grouped server list whenever the search text changes. The handler can fire
    // before the panel is initialized.
    private void ServerSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can be raised while the window is still being built, before
        // ServerGroupsPanel exists.
        if (ServerGroupsPanel != null)
        {
            RenderServerGroups();
        }
    }

    /// <summary>
    /// One button serves three roles: it cancels an attempt in progress, disconnects an open
    /// tunnel, or starts a new connection.
    /// </summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_connectionState == ConnectionState.Connecting)
        {
            _connectionCancellation?.Cancel();
            return;
        }
        if (_connectionState == ConnectionState.Connected)
        {
            await DisconnectAsync();
            return;
        }
        // With no server chosen, the error is shown and the window switches to the server list so
        // the user can pick one.
        if (_selectedProfile == null)
        {
            SetConnectionState(ConnectionState.Error, GetString("App.SelectServer"));
            ShowPanel(ServersPanel);
            SetActiveNav(ServersNavButton);
            return;
        }

        // The subscription check runs before any token source is created, so a refused connect
        // leaves the previous token source as it was.
        if (!await EnsureSubscriptionCanConnectAsync())
        {
            return;
        }

        // Any earlier token source is cancelled and disposed before a new one is made, so the
        // cancel branch above only ever targets the current attempt.
        _connectionCancellation?.Cancel();
        _connectionCancellation?.Dispose();
        _connectionCancellation = new CancellationTokenSource();
        // A null mode defaults to full VPN. DNS_ONLY is not passed on and becomes full VPN, so
        // FullTunnelMode is true only for that mode.
        var mode = _settings.TrafficMode?.ToUpperInvariant() ?? "FULL_VPN";
        // The mode is upper-cased first, so lower-case settings values match here. For example,
        // "system_proxy" becomes SYSTEM_PROXY, which sets EnableSystemProxy and leaves
        // FullTunnelMode false.
        if (mode == "DNS_ONLY") mode = "FULL_VPN";
        var options = new ConnectionOptions(
            _selectedProfile,
            FullTunnelMode: mode == "FULL_VPN",
            EnableSystemProxy: mode == "SYSTEM_PROXY",
            SocksPort: _settings.SocksPort,
            HttpPort: _settings.HttpPort,
            TrafficMode: mode,
            DohUrls: await GetPanelDohUrlsAsync(_connectionCancellation.Token),
            SplitTunnelMode: _settings.SplitTunnelMode,
            SplitTunnelApps: _settings.SplitTunnelApps,
            SplitRouteRules: _settings.SplitRouteRules);
        await _connectionService.ConnectAsync(options, _connectionCancellation.Token);
    }

    /// <summary>
    /// Fetches the panel's resolver URLs for a connection. Any failure gives an empty list so the
    /// connect still goes ahead, except when the token was cancelled, where the exception
    /// propagates.
    /// </summary>
    private async Task<IReadOnlyList<string>> GetPanelDohUrlsAsync(CancellationToken token)
    {
        try
        {
            return await _apiClient.GetDohUrlsAsync(token);
        }
        catch when (!token.IsCancellationRequested)
        {
            return [];
        }
    }

    // Probes the panel's HTTPS resolvers and returns the first one that answers with
    // DNS-message content within five seconds.
    private async Task<IReadOnlyList<string>> GetResponsiveDohUrlsAsync(CancellationToken token)
    {
        // No failure handling here: an exception from the panel call reaches the caller.
        var panelUrls = await _apiClient.GetDohUrlsAsync(token);
        if (panelUrls.Count == 0) return [];

        // The five-second limit is linked to the caller's token, so either one stops the probes.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        // Only absolute https URLs are probed, each once regardless of case, and all probes start
        // at once before the loop waits on them.
        var probes = panelUrls
            .Where(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                          uri.Scheme == Uri.UriSchemeHttps)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(url => ProbeDohAsync(url, timeout.Token))
            .ToList();
        while (probes.Count > 0 && !timeout.IsCancellationRequested)
        {
            Task<(string Url, bool IsHealthy)> completed;
            try
            {
                // Waits for whichever probe finishes next. If only the five-second limit fired,
                // the loop stops and the method returns an empty list; a cancellation of the
                // caller's token propagates instead.
                completed = await Task.WhenAny(probes).WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                break;
            }
            // The finished probe is removed so the next WhenAny waits only on those still running.
            probes.Remove(completed);
            try
            {
                var result = await completed;
                if (result.IsHealthy)
                {
                    // The first healthy probe wins, so at most one URL is returned even if several
                    // would answer.
                    return [result.Url];
                }
            }
            catch when (!token.IsCancellationRequested)
            {
            }
        }
        return [];
    }

    /// <summary>
    /// Posts a fixed byte payload to the URL and treats the server as healthy only on a success
    /// status with a dns-message content type, ignoring case.
    /// </summary>
    private static async Task<(string Url, bool IsHealthy)> ProbeDohAsync(string url, CancellationToken token)
    {
        try
        {
            var dnsQuery = new byte[]
            {
                0x4D, 0x47, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x07, 0x65, 0x78, 0x61, 0x6D, 0x70, 0x6C, 0x65, 0x03,
                0x63, 0x6F, 0x6D, 0x00, 0x00, 0x01, 0x00, 0x01
            };
            // The client timeout is infinite, so only the passed token limits how long the request
            // can take.
            using var client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new ByteArrayContent(dnsQuery);
            request.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/dns-message");
            request.Headers.Accept.ParseAdd("application/dns-message");
            // Only headers are read, because the result depends just on the status code and the
            // content type.
            using var response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
            {
                return (url, false);
            }
            var mediaType = response.Content.Headers.ContentType?.MediaType;
            return (url, string.Equals(
                mediaType, "application/dns-message", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Every failure, including cancellation, is reported as unhealthy rather than thrown,
            // so the caller's loop goes on to the next probe.
            return (url, false);
        }
    }

    // Reports whether the last known subscription state no longer allows connecting.
    private bool IsSubscriptionExhausted()
    {
        // With no cached subscription or a pending activation this check never blocks; the pending
        // case is refused separately by EnsureSubscriptionCanConnectAsync.
        if (_subscription == null) return false;
        if (_subscription.ActivationPending) return false;

        // An active quota lock blocks connecting regardless of the cached figures.
        if (!_quotaExhaustedLock &&
            (_subscription.IsTrafficUnlimited ||
             _subscription.RemainingBytes.GetValueOrDefault(1) > 0) &&
            (_subscription.RemainingDays is null || _subscription.RemainingDays.Value > 0) &&
            !string.Equals(_subscription.Status, "expired", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(_subscription.Status, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sets the quota lock in memory and in saved settings and zeroes the traffic counted from the
    /// connection start. When a subscription is passed, its id, total and expiry are stored as the
    /// snapshot that renewal is later checked against; without one, the previous snapshot stays.
    /// </summary>
    private void SetQuotaExhaustedLock(SubscriptionInfo? subscription = null)
    {
        _quotaExhaustedLock = true;
        _remainingTrafficAtConnectionStart = 0;
        if (subscription is not null)
        {
            _settings.QuotaLockSubscriptionId = subscription.Id;
            _settings.QuotaLockTotalBytes = subscription.TotalBytes;
            _settings.QuotaLockExpiresAt = subscription.ExpiresAt ?? "";
        }
        _settings.QuotaExhaustedLock = true;
        AppSettingsStore.Save(_settings);

        // Show no remaining traffic while the lock holds.
        RemainingTrafficText.Text = FormatResource("App.RemainingTrafficFormat", FormatBytes(0));
    }

    /// <summary>
    /// Decides whether a fresh server subscription may lift the quota lock. Without a lock any
    /// subscription is accepted, and an unlimited one is accepted even if it would fail the checks
    /// below.
    /// </summary>
    private bool ServerSubscriptionRepresentsRenewal(SubscriptionInfo subscription)
    {
        if (!_quotaExhaustedLock) return true;
        if (subscription.ActivationPending) return false;
        if (subscription.IsTrafficUnlimited) return true;
        // Unlike IsSubscriptionExhausted, a null RemainingBytes fails this test, so a response
        // without a remaining figure never lifts the lock.
        if (subscription.RemainingBytes is not > 0 ||
            subscription.RemainingDays is not (null or > 0) ||
            string.Equals(subscription.Status, "expired", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(subscription.Status, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Compared with the stored exhausted snapshot, a different id, a larger purchased volume,
        // or a changed expiry timestamp proves renewal.
        if (_settings.QuotaLockSubscriptionId > 0 && subscription.Id != _settings.QuotaLockSubscriptionId)
            return true;
        // For example, a snapshot of id 42 with a 10 GB total and a response of id 42 with a 20 GB
        // total counts as renewal; the same id, total and expiry give false even if bytes remain.
        if (subscription.TotalBytes > _settings.QuotaLockTotalBytes) return true;
        if (!string.Equals(
                subscription.ExpiresAt ?? "",
                _settings.QuotaLockExpiresAt ?? "",
                StringComparison.Ordinal))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Lifts the lock and resets the snapshot. A zero snapshot id turns off the id comparison in
    /// ServerSubscriptionRepresentsRenewal.
    /// </summary>
    private void ClearQuotaExhaustedLock()
    {
        _quotaExhaustedLock = false;
        _settings.QuotaExhaustedLock = false;
        _settings.QuotaLockSubscriptionId = 0;
        _settings.QuotaLockTotalBytes = 0;
        _settings.QuotaLockExpiresAt = "";
        AppSettingsStore.Save(_settings);
    }

    /// <summary>
    /// Makes a server subscription the cached one, optionally lifts the quota lock, then renders
    /// it. While the lock holds, traffic shows zero regardless of the server's figures.
    /// </summary>
    private void ApplyAuthoritativeSubscription(SubscriptionInfo subscription, bool allowRenewalUnlock)
    {
        // Merging happens only when the cached subscription has the same id; a different id
        // replaces the cache as it stands.
        if (_subscription is { } cachedForSameIdentity &&
            cachedForSameIdentity.Id == subscription.Id)
        {
            // Fields missing from the server response keep their cached values for the same subscription.
            subscription = new SubscriptionInfo
            {
                Id = subscription.Id,
                Title = subscription.Title ?? cachedForSameIdentity.Title,
                Source = subscription.Source ?? cachedForSameIdentity.Source,
                Status = subscription.Status,
                IsUnlimited = subscription.IsUnlimited || cachedForSameIdentity.IsUnlimited,
                UnlimitedTraffic = subscription.UnlimitedTraffic || cachedForSameIdentity.UnlimitedTraffic,
                ActivatedAt = subscription.ActivatedAt ?? cachedForSameIdentity.ActivatedAt,
                ActivationPending = subscription.ActivationPending,
                ExpiresAt = subscription.ExpiresAt ?? cachedForSameIdentity.ExpiresAt,
                RemainingDays = subscription.RemainingDays ?? cachedForSameIdentity.RemainingDays,
                TotalBytes = subscription.TotalBytes > 0 ? subscription.TotalBytes : cachedForSameIdentity.TotalBytes,
                UsedBytes = subscription.UsedBytes > 0 ? subscription.UsedBytes : cachedForSameIdentity.UsedBytes,
                RemainingBytes = subscription.RemainingBytes ?? cachedForSameIdentity.RemainingBytes,
                DeviceLimit = subscription.DeviceLimit > 0 ? subscription.DeviceLimit : cachedForSameIdentity.DeviceLimit,
                SubscriptionUrl = subscription.SubscriptionUrl ?? cachedForSameIdentity.SubscriptionUrl,
                SubscriptionUrls = subscription.SubscriptionUrls.Count > 0
                    ? subscription.SubscriptionUrls
                    : cachedForSameIdentity.SubscriptionUrls,
                SubscriptionLinks = subscription.SubscriptionLinks.Count > 0
                    ? subscription.SubscriptionLinks
                    : cachedForSameIdentity.SubscriptionLinks
            };
        }

        _subscription = subscription;
        // Renewal is checked against the merged subscription, so cached values count when the
        // server left fields out.
        if (allowRenewalUnlock && ServerSubscriptionRepresentsRenewal(subscription))
        {
            ClearQuotaExhaustedLock();
        }

        // While locked, only the day text follows the server; ApplySubscription is skipped so the
        // traffic text stays at zero.
        if (_quotaExhaustedLock)
        {
            RemainingTrafficText.Text =
                FormatResource("App.RemainingTrafficFormat", FormatBytes(0));
            RemainingDaysText.Text = subscription.ActivationPending
                ? GetString("App.ActivationPending")
                : FormatResource(
                    "App.RemainingDaysFormat",
                    (object?)subscription.RemainingDays ?? GetString("App.NotAvailableValue"));
            return;
        }

        ApplySubscription();
    }

    // Refreshes the subscription from the server once before deciding whether a connection
    // attempt may go ahead.
    private async Task<bool> EnsureSubscriptionCanConnectAsync()
    {
        // The connect button is disabled during the status query so a second click cannot start a
        // parallel check; finally turns it back on on every path.
        ConnectButton.IsEnabled = false;
        try
        {
            var blockedByServer = false;
            string? blockedMessage = null;
            // With no token the server is not asked and only the cached subscription is checked.
            if (!string.IsNullOrWhiteSpace(_token))
            {
                try
                {
                    var account = await _apiClient.GetStatusAsync(_token);
                    if (account.Success && account.Data?.Subscription is not null)
                    {
                        // Renewal unlock is off here, so a status refresh at connect time never
                        // lifts an existing quota lock.
                        ApplyAuthoritativeSubscription(account.Data.Subscription, allowRenewalUnlock: false);
                    }
                    else
                    {
                        // A recoverable auth error tries a silent reactivation first; the connect
                        // is blocked only if that fails, or if the error was not recoverable and
                        // the call did not succeed. A successful response without a subscription
                        // blocks nothing and leaves the cache as it was.
                        var needsReactivation = IsRecoverableAuthError(account.Error?.Code, account.Message);
                        if (needsReactivation)
                        {
                            needsReactivation = await TrySilentReactivationAsync();
                        }

                        if (!needsReactivation && !account.Success)
                        {
                            blockedByServer = true;
                            blockedMessage = account.Message;
                        }
                    }
                }
                catch
                {
                    // A transient status-query failure is not proof of exhaustion. Keep the local
                    // policy gate in force for an already-known quota-less subscription.
                }
            }

            // The server's own message is shown when it has one; otherwise the generic expired
            // text.
            if (blockedByServer)
            {
                SetConnectionState(ConnectionState.Error, GetString("App.ExpiredConnectState"));
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(blockedMessage)
                        ? GetString("App.SubscriptionExpiredMessage")
                        : blockedMessage,
                    "AltaDor VPN",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            // A pending activation blocks connecting, whether it came from the fresh response or
            // the earlier cache.
            if (_subscription?.ActivationPending == true)
            {
                SetConnectionState(ConnectionState.Error, GetString("App.ActivationPendingConnectState"));
                MessageBox.Show(
                    GetString("App.ActivationPendingMessage"),
                    "AltaDor VPN",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            // The last gate uses the cached state and the lock, so a failed status query still
            // refuses a subscription already known to be exhausted.
            if (!IsSubscriptionExhausted())
            {
                return true;
            }

            SetConnectionState(ConnectionState.Error, GetString("App.ExpiredConnectState"));
            MessageBox.Show(
                GetString("App.SubscriptionExpiredMessage"),
                "AltaDor VPN",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }
        finally
        {
            ConnectButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Closes the tunnel and resets the connection UI. Final traffic is captured and history
    /// recorded only when a tunnel was actually connected.
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (_connectionState == ConnectionState.Connected)
        {
            // Stop polling first, then snapshot the final totals before disconnecting.
            StopTrafficMonitoring();
            // Capture is allowed at most 400 ms; if it is slower, the delta is queued from the
            // last totals already known so the disconnect is not held up.
            await Task.WhenAny(CaptureLatestTrafficAsync(), Task.Delay(400));
            QueueCurrentTrafficDelta();
            RecordConnectionHistory();
        }
        StopTrafficMonitoring();

        // The button stays disabled until the service call ends, and finally turns it back on even
        // if the disconnect throws, in which case the UI reset and the flush are skipped.
        ConnectButton.IsEnabled = false;
        ConnectStatusText.Text = GetString("App.Disconnecting");
        try
        {
            await _connectionService.DisconnectAsync();
            ResetConnectionUi();
            // Send the queued traffic usage once the tunnel is down.
            FlushTrafficOutboxAsync(CancellationToken.None);
        }
        finally
        {
            ConnectButton.IsEnabled = true;
        }
    }
}
