using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AltaDor.Core.Models;
using FormsToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace AltaDor.App;

public partial class MainWindow
{
    /// <summary>
    /// Active campaigns, highest priority first: notification campaigns become one tray balloon
    /// each, the rest rotate on the home page.
    /// </summary>
    private async Task LoadWindowsCampaignsAsync()
    {
        try
        {
            var response = await _apiClient.GetWindowsCommerceAsync();
            if (!response.Success)
            {
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // DistinctBy keeps the first copy of an Id, so the Data list wins over the top-level
            // list. The sort is stable, so equal priorities keep that merged order.
            var active = (response.Data?.Campaigns ?? [])
                .Concat(response.Campaigns)
                .DistinctBy(campaign => campaign.Id)
                .Where(campaign => campaign.IsActive(now))
                .OrderByDescending(campaign => campaign.Priority)
                .ToList();

            foreach (var campaign in active.Where(IsNotificationCampaign))
            {
                // The text check runs first, so a campaign without text is not marked as shown and
                // can still balloon on a later load once it has text. Add returns false for an Id
                // already shown, so each campaign balloons only once.
                if (!string.IsNullOrWhiteSpace(GetCampaignText(campaign)) && _shownNotificationCampaigns.Add(campaign.Id))
                {
                    _trayIcon?.ShowBalloon(campaign.Title, GetCampaignText(campaign), FormsToolTipIcon.Info);
                }
            }

            _homeCampaigns = active.Where(campaign => !IsNotificationCampaign(campaign)).ToList();
            ShowHomeCampaign(0);
            _campaignTimer?.Stop();
            if (_homeCampaigns.Count > 1)
            {
                if (_campaignTimer is null)
                {
                    _campaignTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                    // The handler is attached only when the timer is created, so repeated loads do
                    // not stack handlers.
                    _campaignTimer.Tick += (_, _) => ShowHomeCampaign(_homeCampaignIndex + 1);
                }

                _campaignTimer.Start();
            }
        }
        catch
        {
            // Campaigns are optional; the home page works without them.
        }
    }

    private static bool IsNotificationCampaign(CampaignInfo campaign) =>
        string.Equals(campaign.Placement, "notification", StringComparison.OrdinalIgnoreCase);

    private static string GetCampaignText(CampaignInfo campaign) =>
        string.IsNullOrWhiteSpace(campaign.Text) ? campaign.Body : campaign.Text;

    /// <summary>
    /// Only an absolute http(s) address is opened; the action address wins over the link.
    /// </summary>
    private static string? GetCampaignLink(CampaignInfo campaign)
    {
        var link = string.IsNullOrWhiteSpace(campaign.ActionUrl) ? campaign.LinkUrl : campaign.ActionUrl;
        return Uri.TryCreate(link, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri.AbsoluteUri
            : null;
    }

    /// <summary>
    /// The index wraps both ways, so swiping back from the first campaign shows the last.
    /// </summary>
    private void ShowHomeCampaign(int index)
    {
        if (_homeCampaigns.Count == 0)
        {
            _homeCampaign = null;
            CampaignCard.Visibility = Visibility.Collapsed;
            return;
        }

        // The C# remainder keeps the sign of the dividend, hence the added count. With 3
        // campaigns, index -1 gives (-1 % 3 + 3) % 3 = 2 and index 3 gives 0.
        _homeCampaignIndex = (index % _homeCampaigns.Count + _homeCampaigns.Count) % _homeCampaigns.Count;
        var campaign = _homeCampaign = _homeCampaigns[_homeCampaignIndex];
        CampaignTitleText.Text = campaign.Title;
        CampaignBodyText.Text = GetCampaignText(campaign);
        CampaignActionButton.Content = campaign.ActionText;
        CampaignActionButton.Visibility = string.IsNullOrWhiteSpace(campaign.ActionText) || GetCampaignLink(campaign) is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        CampaignCard.Visibility = Visibility.Visible;
        // Each show bumps the generation, so an older download that finishes late is not
        // displayed.
        _ = LoadCampaignImageAsync(campaign.ImageUrl, ++_campaignImageGeneration);
    }

    private async Task LoadCampaignImageAsync(string url, int generation)
    {
        CampaignImage.Visibility = Visibility.Collapsed;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return;
        }

        try
        {
            // Failed downloads are never cached, so the image is fetched again the next time that
            // campaign is shown.
            if (!_campaignImageCache.TryGetValue(url, out var image))
            {
                var bytes = await _campaignImageClient.GetByteArrayAsync(uri);
                image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, and Freeze makes the image
                // shareable, so a cached image can be reused by later shows.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                _campaignImageCache[url] = image;
            }

            // A later campaign may have been shown while this image downloaded.
            if (generation == _campaignImageGeneration)
            {
                CampaignImage.Source = image;
                CampaignImage.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            // The card is shown without its image.
        }
    }

    private static void OpenCampaignLink(CampaignInfo? campaign)
    {
        if (campaign is null || GetCampaignLink(campaign) is not { } link)
        {
            return;
        }

        try
        {
            // UseShellExecute is needed to open an address in the default browser.
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void CampaignActionButton_Click(object sender, RoutedEventArgs e)
    {
        OpenCampaignLink(_homeCampaign);
    }

    private void CampaignCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _campaignDragStart = e.GetPosition(CampaignCard);
        _campaignDragConsumed = false;
    }

    private void CampaignCard_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_campaignDragStart is not { } start || _campaignDragConsumed ||
            e.LeftButton != MouseButtonState.Pressed || _homeCampaigns.Count < 2)
        {
            return;
        }

        var deltaX = e.GetPosition(CampaignCard).X - start.X;
        // A movement under 40 units is not a swipe, and releasing then counts as a click.
        if (Math.Abs(deltaX) < 40)
        {
            return;
        }

        // One swipe moves one campaign, and the rotation restarts so the new one gets its full
        // time.
        _campaignDragConsumed = true;
        ShowHomeCampaign(_homeCampaignIndex + (deltaX < 0 ? 1 : -1));
        _campaignTimer?.Stop();
        _campaignTimer?.Start();
    }

    private void CampaignCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A press and release without a swipe is a click on the campaign.
        if (_campaignDragStart is not null && !_campaignDragConsumed)
        {
            OpenCampaignLink(_homeCampaign);
        }

        _campaignDragStart = null;
    }
}
