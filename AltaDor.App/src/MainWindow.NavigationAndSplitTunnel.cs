/*
 * Runs the main window's sidebar navigation, the split-tunnel screens, the usage history view and
 * logout. Each navigation handler pairs ShowPanel, which hides every content panel and shows one,
 * with SetActiveNav, which highlights one sidebar button. Split-tunnel handlers change the shared
 * _settings object in place, persist it with AppSettingsStore.Save after each change, and then
 * rebuild the list controls from it. Route rules pass through TryNormalizeRouteRule and ValidRoute
 * before they are stored. While one rule is being edited it is held in _editingSplitRouteRule,
 * which turns the add button into a save button until EndSplitRouteEdit clears it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AltaDor.Core.Api;
using AltaDor.Core.Models;
using AltaDor.Core.Security;

namespace AltaDor.App;

public partial class MainWindow : Window
{
    private void MenuToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Flips between a narrow icon-only sidebar and a wide labelled one; every property below
        // is derived from this one flag, so toggling twice restores the original layout.
        _sidebarCollapsed = !_sidebarCollapsed;

        // The sidebar column is 78 units wide when collapsed and 190 when expanded; the version
        // footer is hidden in the narrow form.
        SidebarColumn.Width = _sidebarCollapsed ? new GridLength(78) : new GridLength(190);
        VersionText.Visibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;

        // When collapsed, each button shows a single glyph instead of its localized label, so
        // labels are fetched again from GetString on every expand.
        HomeNavButton.Content = _sidebarCollapsed ? "\uE80F" : GetString("App.Home");
        ServersNavButton.Content = _sidebarCollapsed ? "\uE8FD" : GetString("App.Servers");
        SettingsNavButton.Content = _sidebarCollapsed ? "\uE713" : GetString("App.Settings");
        SplitTunnelNavButton.Content = _sidebarCollapsed ? "⇄" : GetString("App.SplitTunnel");
        UpdateNavButton.Content = _sidebarCollapsed ? "\uE72C" : GetString("App.Update");
        AboutNavButton.Content = _sidebarCollapsed ? "\uE946" : GetString("App.About");
        ExitNavButton.Content = _sidebarCollapsed ? "\uE8BB" : GetString("App.Exit");

        // Home's alignment is computed once and copied to the other six buttons, so all seven
        // always share the same alignment.
        HomeNavButton.HorizontalContentAlignment = _sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        ServersNavButton.HorizontalContentAlignment = HomeNavButton.HorizontalContentAlignment;
        SettingsNavButton.HorizontalContentAlignment = HomeNavButton.HorizontalContentAlignment;
        SplitTunnelNavButton.HorizontalContentAlignment = HomeNavButton.HorizontalContentAlignment;
        UpdateNavButton.HorizontalContentAlignment = HomeNavButton.HorizontalContentAlignment;
        AboutNavButton.HorizontalContentAlignment = HomeNavButton.HorizontalContentAlignment;
        ExitNavButton.HorizontalContentAlignment = HomeNavButton.HorizontalContentAlignment;

        foreach (var button in new[]
        {
            HomeNavButton,
            ServersNavButton,
            SettingsNavButton,
            SplitTunnelNavButton,
            UpdateNavButton,
            AboutNavButton,
            ExitNavButton
        })
        {
            // When collapsed, padding drops to zero and MinWidth is 46 so each icon button keeps a
            // usable hit area inside the 78-unit column.
            button.Padding = _sidebarCollapsed ? new Thickness(0) : new Thickness(14, 9, 14, 9);
            button.Margin = _sidebarCollapsed ? new Thickness(0, 4, 0, 4) : new Thickness(0, 3, 0, 3);
            button.FontSize = _sidebarCollapsed ? 10.5 : 11.5;
            button.MinWidth = _sidebarCollapsed ? 46 : 0;
            // NaN width makes WPF size each button automatically, so an explicit width never
            // overrides the column width.
            button.Width = double.NaN;
        }

        MenuToggleButton.HorizontalAlignment = _sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
    }

    private void HomeNavButton_Click(object sender, RoutedEventArgs e)
    {
        ShowHome();
        SetActiveNav(HomeNavButton);
    }

    private void ServersNavButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPanel(ServersPanel);
        SetActiveNav(ServersNavButton);
    }

    private void SettingsNavButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPanel(SettingsPanel);
        SetActiveNav(SettingsNavButton);
    }

    private void SplitTunnelNavButton_Click(object sender, RoutedEventArgs e)
    {
        // The list is refreshed before the panel is shown, so it reflects the current settings
        // even if they changed elsewhere.
        RefreshSplitTunnelList();
        ShowPanel(SplitTunnelPanel);
        SetActiveNav(SplitTunnelNavButton);
    }

    private void AddSplitTunnelAppButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Applications (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool; both cancel (false) and null leave the settings
        // untouched.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Paths are compared ignoring case, so picking the same executable again with different
        // casing adds no second entry; settings are still saved either way.
        if (!_settings.SplitTunnelApps.Contains(dialog.FileName, StringComparer.OrdinalIgnoreCase))
        {
            _settings.SplitTunnelApps.Add(dialog.FileName);
        }

        AppSettingsStore.Save(_settings);
        RefreshSplitTunnelList();
    }

    private void RemoveSplitTunnelAppButton_Click(object sender, RoutedEventArgs e)
    {
        if (SplitTunnelAppsList.SelectedItem is not string selected)
        {
            return;
        }

        // RemoveAll drops every case-insensitive match of the selected path, not just the first
        // one.
        _settings.SplitTunnelApps.RemoveAll(p => string.Equals(p, selected, StringComparison.OrdinalIgnoreCase));
        AppSettingsStore.Save(_settings);
        RefreshSplitTunnelList();
    }

    private void SplitTunnelModeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The _loadingSettingsControls guard keeps programmatic selection changes made while
        // controls are being filled from settings from writing back and saving.
        if (_loadingSettingsControls || SplitTunnelModeComboBox?.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
        {
            return;
        }

        // The chosen item's Tag becomes the stored mode; an item without a Tag stores "EXCLUDE".
        _settings.SplitTunnelMode = item.Tag?.ToString() ?? "EXCLUDE";
        AppSettingsStore.Save(_settings);
    }

    private void RefreshSplitTunnelList()
    {
        if (SplitTunnelAppsList == null)
        {
            return;
        }

        // The list is detached and then given a fresh ToList copy so the control re-reads its
        // items; reassigning the same plain list would not redraw it.
        SplitTunnelAppsList.ItemsSource = null;
        SplitTunnelAppsList.ItemsSource = _settings.SplitTunnelApps.ToList();

        if (SplitTunnelModeComboBox != null)
        {
            // Only a stored mode of "INCLUDE" (any casing) selects index 1; any other value,
            // including null, selects index 0. A change here can raise SelectionChanged, which
            // saves the mode again.
            SplitTunnelModeComboBox.SelectedIndex =
                string.Equals(_settings.SplitTunnelMode, "INCLUDE", StringComparison.OrdinalIgnoreCase)
                ? 1
                : 0;
        }

        RefreshSplitRouteRules();
    }

    private void RefreshSplitRouteRules()
    {
        if (SplitRouteRulesList == null)
        {
            return;
        }

        // The filter is a case-insensitive substring match on each rule's Value, with a null Value
        // treated as empty; an empty or whitespace search shows all rules.
        var search = SplitRouteSearchTextBox?.Text?.Trim() ?? string.Empty;
        IEnumerable<SplitRouteRule> rules = _settings.SplitRouteRules;
        if (!string.IsNullOrWhiteSpace(search))
        {
            rules = rules.Where(r => (r.Value ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        SplitRouteRulesList.ItemsSource = null;
        SplitRouteRulesList.ItemsSource = rules.ToList();
    }

    private void SplitRouteSearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        RefreshSplitRouteRules();
    }

    private void AddSplitRouteRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The same button adds new rules normally and saves the edited rule while an edit is
        // active.
        if (_editingSplitRouteRule != null)
        {
            SaveEditedSplitRouteRule();
            return;
        }

        SaveSplitRouteRules();
    }

    private void EditSplitRouteRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // Editing needs exactly one selected rule; a selection of zero or of several rules shows a
        // message and changes nothing.
        if (SplitRouteRulesList.SelectedItems.Count != 1 || SplitRouteRulesList.SelectedItem is not SplitRouteRule rule)
        {
            MessageBox.Show(GetString("App.SelectOneRuleToEdit"));
            return;
        }

        _editingSplitRouteRule = rule;
        // These indices must match the order of items in the kind combo box; an unknown kind falls
        // back to index 0.
        SplitRouteKindComboBox.SelectedIndex = rule.Kind switch
        {
            "DOMAIN" => 1,
            "DOMAIN_SUFFIX" => 2,
            "IP" => 3,
            "CIDR" => 4,
            _ => 0
        };
        // A suffix rule is stored without its "*." prefix, so the prefix is added back for
        // display; when saving, TryNormalizeRouteRule strips it again and yields DOMAIN_SUFFIX
        // even if the kind is switched to AUTO.
        SplitRouteValueTextBox.Text = rule.Kind == "DOMAIN_SUFFIX"
            ? "*." + rule.Value
            : rule.Value;
        SplitRouteDescriptionTextBox.Text = rule.Description ?? "";
        // Only "DIRECT" selects index 1; any other action shows as index 0.
        SplitRouteActionComboBox.SelectedIndex = rule.Action == "DIRECT" ? 1 : 0;
        AddSplitRouteRuleButton.Content = GetString("App.SaveChanges");
        CancelSplitRouteEditButton.Visibility = Visibility.Visible;
        SplitRouteValueTextBox.Focus();
    }

    private void CancelSplitRouteEditButton_Click(object sender, RoutedEventArgs e)
    {
        EndSplitRouteEdit(clearFields: true);
    }

    private void EndSplitRouteEdit(bool clearFields)
    {
        // Clearing the edit reference first returns AddSplitRouteRuleButton_Click to add mode,
        // whether or not the fields are cleared.
        _editingSplitRouteRule = null;
        if (AddSplitRouteRuleButton != null)
        {
            AddSplitRouteRuleButton.Content = GetString("App.AddRule");
        }
        if (CancelSplitRouteEditButton != null)
        {
            CancelSplitRouteEditButton.Visibility = Visibility.Collapsed;
        }
        if (clearFields)
        {
            SplitRouteValueTextBox.Clear();
            SplitRouteDescriptionTextBox.Clear();
        }
    }

    private void SaveEditedSplitRouteRule()
    {
        if (_editingSplitRouteRule == null)
        {
            return;
        }

        var kind = (SplitRouteKindComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
            ?? "AUTO";
        var action = (SplitRouteActionComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
            ?? "VPN";
        var value = SplitRouteValueTextBox.Text?.Trim() ?? "";

        // An edit replaces exactly one rule, so multi-line input is rejected here, unlike the add
        // path, which splits lines into separate rules.
        if (value.Contains('\n') || value.Contains('\r') || !TryNormalizeRouteRule(ref kind, ref value))
        {
            MessageBox.Show(GetString("App.InvalidRouteRule"));
            return;
        }

        // Duplicate check, ignoring the rule being edited.
        if (_settings.SplitRouteRules.Any(r =>
                !ReferenceEquals(r, _editingSplitRouteRule)
                && string.Equals(r.Kind, kind, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Value, value, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(GetString("App.DuplicateRouteRule"));
            return;
        }

        // The rule object is changed in place, and it is the same object held in
        // _settings.SplitRouteRules, so no list insert or remove is needed before saving.
        _editingSplitRouteRule.Kind = kind;
        _editingSplitRouteRule.Value = value;
        _editingSplitRouteRule.Action = action;
        _editingSplitRouteRule.Description = SplitRouteDescriptionTextBox.Text?.Trim() ?? "";
        AppSettingsStore.Save(_settings);

        EndSplitRouteEdit(clearFields: true);
        RefreshSplitRouteRules();
    }

    private void RemoveSplitRouteRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // Selected items are copied into a list first because removing from the settings list also
        // changes what the list control shows.
        var selected = SplitRouteRulesList.SelectedItems.Cast<SplitRouteRule>().ToList();
        if (selected.Count == 0)
        {
            return;
        }

        // If the rule being edited is among those deleted, stop editing first.
        if (_editingSplitRouteRule != null && selected.Any(x => ReferenceEquals(x, _editingSplitRouteRule)))
        {
            // Ending the edit first keeps _editingSplitRouteRule from pointing at a rule that is
            // no longer in the settings list, which a later save would otherwise change and
            // persist.
            EndSplitRouteEdit(clearFields: true);
        }

        foreach (var r in selected)
        {
            _settings.SplitRouteRules.Remove(r);
        }

        AppSettingsStore.Save(_settings);
        RefreshSplitRouteRules();
    }

    private void ApplySplitRouteActionButton_Click(object sender, RoutedEventArgs e)
    {
        // Changes only the action of the selected rules and keeps their kind, value and
        // description; the action comes from the action combo box and defaults to "VPN".
        var selected = SplitRouteRulesList.SelectedItems.Cast<SplitRouteRule>().ToList();
        if (selected.Count == 0)
        {
            return;
        }

        var action = (SplitRouteActionComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
            ?? "VPN";

        foreach (var r in selected)
        {
            r.Action = action;
        }

        AppSettingsStore.Save(_settings);
        RefreshSplitRouteRules();
    }

    private void SaveSplitRouteRules()
    {
        var kind = (SplitRouteKindComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
            ?? "AUTO";
        var action = (SplitRouteActionComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
            ?? "VPN";
        var description = SplitRouteDescriptionTextBox.Text?.Trim() ?? string.Empty;
        // Carriage returns are removed before splitting on line feeds, so both CRLF and LF input
        // give one entry per line, with blank lines dropped.
        var lines = (SplitRouteValueTextBox.Text ?? string.Empty)
            .Replace("\r", "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (lines.Length == 0)
        {
            return;
        }

        // Collect all invalid entries to show back to the user instead of silently skipping them.
        var invalid = new List<string>();

        foreach (var line in lines)
        {
            var value = line.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Kind and value are copied for each line because normalization rewrites them by ref;
            // reusing kind directly would let the first line's detected kind fix the kind of every
            // later line.
            var lineKind = kind;
            var lineValue = value;
            if (!TryNormalizeRouteRule(ref lineKind, ref lineValue))
            {
                invalid.Add(line);
                continue;
            }

            // A rule whose kind and value (ignoring case) already exist is skipped without being
            // reported, unlike an invalid line.
            var duplicate = _settings.SplitRouteRules.FirstOrDefault(r =>
                string.Equals(r.Kind, lineKind, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Value, lineValue, StringComparison.OrdinalIgnoreCase));
            if (duplicate != null)
            {
                continue;
            }

            _settings.SplitRouteRules.Add(new SplitRouteRule
            {
                Kind = lineKind,
                Value = lineValue,
                Action = action,
                Description = description
            });
        }

        // Settings are saved even if every line was skipped or invalid; valid lines stay added
        // when others fail.
        AppSettingsStore.Save(_settings);
        RefreshSplitRouteRules();

        // The input boxes are cleared only when every line was accepted or skipped as a duplicate.
        if (invalid.Count == 0)
        {
            SplitRouteValueTextBox.Clear();
            SplitRouteDescriptionTextBox.Clear();
            return;
        }

        // Keep the invalid lines visible so the user can fix them instead of losing the whole list.
        var preview = string.Join(Environment.NewLine, invalid.Take(12));
        // At most 12 invalid lines are listed; for example, 15 invalid lines show the first 12
        // followed by "... (+3)".
        if (invalid.Count > 12)
        {
            preview += Environment.NewLine + $"... (+{invalid.Count - 12})";
        }

        MessageBox.Show(GetString("App.InvalidRouteLines") + "\n\n" + preview);
    }

    // Reads and validates a rule shape: a bare IP, an IP/CIDR prefix, or a domain name.
    private static bool TryNormalizeRouteRule(ref string kind, ref string value)
    {
        // Surrounding whitespace and trailing dots are removed first, so "example.com." and
        // "example.com" normalize to the same value.
        value = value.Trim().TrimEnd('.');

        if (value.StartsWith("*.", StringComparison.Ordinal))
        {
            // A "*." prefix forces DOMAIN_SUFFIX only for AUTO or domain kinds; with IP or CIDR
            // the prefix is still stripped, but the kind stays and the remaining value must pass
            // that kind's check.
            if (kind is "AUTO" or "DOMAIN" or "DOMAIN_SUFFIX")
            {
                kind = "DOMAIN_SUFFIX";
            }
            value = value[2..].TrimEnd('.');
        }

        if (kind == "AUTO")
        {
            // Detection order matters: a valid slash form becomes CIDR, then a parsable address
            // becomes IP, and anything else falls back to DOMAIN. For example, "localhost" becomes
            // DOMAIN and then fails because it has no dot.
            if (value.Contains('/') && ValidRoute("CIDR", value))
            {
                kind = "CIDR";
            }
            else if (System.Net.IPAddress.TryParse(value, out _))
            {
                kind = "IP";
            }
            else
            {
                kind = "DOMAIN";
            }
        }

        // Returns false for an empty value or a value that does not fit the final kind; kind and
        // value are rewritten even when false is returned.
        return ValidRoute(kind, value);
    }

    private static bool ValidRoute(string kind, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (kind == "IP")
        {
            return System.Net.IPAddress.TryParse(value, out _);
        }

        if (kind == "CIDR")
        {
            var parts = value.Split('/');
            if (parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out var address) || !int.TryParse(parts[1], out var prefix))
            {
                return false;
            }
            var maxPrefix = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
            return prefix >= 0 && prefix <= maxPrefix;
        }

        // Any other kind, DOMAIN and DOMAIN_SUFFIX included, must be a host name with no spaces
        // and at least one dot, as judged by Uri.CheckHostName.
        return !value.Contains(' ')
               && value.Contains('.')
               && Uri.CheckHostName(value) != UriHostNameType.Unknown;
    }

    private void UpdateNavButton_Click(object sender, RoutedEventArgs e)
    {
        // The version text is set on each visit rather than once, so the panel always shows
        // AppInfo.Version.
        CurrentVersionText.Text = AppInfo.Version;
        ShowPanel(UpdatePanel);
        SetActiveNav(UpdateNavButton);
    }

    // "نسخه فعلی: {0}" style strings get the plain version number filled into {0}; any other
    // string just gets the version appended after a space.
    private void RefreshVersionLabels()
    {
        CurrentVersionText.Text = AppInfo.Version;
        // This footer text is the one hidden when the sidebar is collapsed.
        VersionText.Text = $"AltaDor VPN  •  {AppInfo.Version}";
        var versionLabel = GetString("App.Version");
        AboutVersionText.Text = versionLabel.Contains("{0}", StringComparison.Ordinal)
            ? string.Format(versionLabel, AppInfo.Version)
            : $"{versionLabel} {AppInfo.Version}";
    }

    private void AboutNavButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshVersionLabels();
        ShowPanel(AboutPanel);
        SetActiveNav(AboutNavButton);
    }

    private void UsageHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshHistoryPanel();
        ShowPanel(HistoryPanel);
        // History is reached from settings, so the Settings button stays highlighted while it is
        // shown, and the back button returns there.
        SetActiveNav(SettingsNavButton);
    }

    private void HistoryBackButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPanel(SettingsPanel);
        SetActiveNav(SettingsNavButton);
    }

    private void RefreshHistoryPanel()
    {
        // The summary figures come from WeeklyTotals, while the row list below comes from All, so
        // totals and rows can cover different sets of entries.
        var totals = ConnectionHistoryStore.WeeklyTotals();
        HistoryTotalText.Text = FormatBytes(totals.TotalBytes);
        HistoryDownloadText.Text = FormatBytes(totals.DownloadBytes);
        HistoryUploadText.Text = FormatBytes(totals.UploadBytes);
        HistorySessionCountText.Text = totals.SessionCount.ToString();

        var entries = ConnectionHistoryStore.All();
        // Rows are rebuilt from scratch on each refresh; the empty-state text is shown only when
        // there are no entries.
        HistoryEntriesPanel.Children.Clear();
        HistoryEmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var entry in entries)
        {
            HistoryEntriesPanel.Children.Add(BuildHistoryRow(entry));
        }
    }

    private Border BuildHistoryRow(ConnectionHistoryEntry entry)
    {
        // The start time is derived by subtracting the duration from the UTC end time and then
        // converting to local time.
        var localStart = entry.EndedAtUtc.AddSeconds(-entry.DurationSeconds).ToLocalTime();
        var duration = TimeSpan.FromSeconds(entry.DurationSeconds);
        // Seconds are dropped: 5400 seconds shows "1h 30m", 2700 shows "45m", and anything under a
        // minute shows "0m".
        var durationText = duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}h {duration.Minutes}m"
            : $"{duration.Minutes}m";

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = localStart.ToString("yyyy-MM-dd HH:mm"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13
        });
        left.Children.Add(new TextBlock
        {
            Text = $"{entry.ServerName ?? "-"}  •  {durationText}",
            Foreground = (Brush)FindResource("MutedBrush"),
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(left, 0);

        // Column 0 takes the remaining width and column 1 sizes to the byte totals, so the totals
        // stay right-aligned.
        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(new TextBlock
        {
            Text = FormatBytes(entry.TotalBytes),
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        right.Children.Add(new TextBlock
        {
            Text = $"↓ {FormatBytes(entry.DownloadBytes)}   ↑ {FormatBytes(entry.UploadBytes)}",
            Foreground = (Brush)FindResource("MutedBrush"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(right, 1);

        grid.Children.Add(left);
        grid.Children.Add(right);

        return new Border
        {
            Style = (Style)FindResource("CompactCardStyle"),
            Margin = new Thickness(0, 0, 0, 8),
            Child = grid
        };
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // The connection is torn down and awaited before the stored session and quota lock are
        // cleared, then in-memory state is reset before the login panel is shown.
        await DisconnectAsync();
        SessionStore.Clear();
        ClearQuotaExhaustedLock();

        _token = null;
        _activationCode = null;
        _subscription = null;
        _profiles.Clear();
        _selectedProfile = null;

        ActivationCodeTextBox.Clear();
        StatusText.Text = "";

        ShowLogin();
    }

    private void ShowLogin()
    {
        // Showing the login panel also disables the whole sidebar, so navigation is locked until
        // another panel is shown.
        ShowPanel(LoginPanel);
        SetActiveNav(HomeNavButton);
    }

    private void ShowHome()
    {
        ShowPanel(HomePanel);
        SetActiveNav(HomeNavButton);
    }

    private void SetActiveNav(System.Windows.Controls.Button active)
    {
        // The Exit button is not in this list, so it is never highlighted; instead its foreground
        // is set to a fixed RGB color on every call.
        var buttons = new[] { HomeNavButton, ServersNavButton, SettingsNavButton, SplitTunnelNavButton, UpdateNavButton, AboutNavButton };

        foreach (var button in buttons)
        {
            var isActive = ReferenceEquals(button, active);
            button.Background = isActive
                ? (Brush)FindResource("PrimaryDarkBrush")
                : Brushes.Transparent;

            button.BorderBrush = isActive
                ? (Brush)FindResource("PrimaryBrush")
                : Brushes.Transparent;
        }

        ExitNavButton.Foreground = new SolidColorBrush(Color.FromRgb(255, 77, 90));
    }

    private void ShowPanel(System.Windows.UIElement target)
    {
        // Every content panel is collapsed before the target is shown, so exactly one of these
        // eight panels is visible afterward when the target is one of them.
        LoginPanel.Visibility = Visibility.Collapsed;
        HomePanel.Visibility = Visibility.Collapsed;
        ServersPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Collapsed;
        SplitTunnelPanel.Visibility = Visibility.Collapsed;
        UpdatePanel.Visibility = Visibility.Collapsed;
        AboutPanel.Visibility = Visibility.Collapsed;
        HistoryPanel.Visibility = Visibility.Collapsed;

        target.Visibility = Visibility.Visible;

        // The sidebar is enabled for every target except the login panel.
        var shouldLockNav = ReferenceEquals(target, LoginPanel);
        Sidebar.IsEnabled = !shouldLockNav;
    }
}
