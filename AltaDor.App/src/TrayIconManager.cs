/*
 * Shows the app's icon in the Windows tray with a right-click menu and balloon tips; the menu
 * items and a double-click restore the given window or call its toggle and exit methods.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace AltaDor.App;

public sealed class TrayIconManager : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly MainWindow _window;

    public TrayIconManager(MainWindow window)
    {
        _window = window;
        _notifyIcon = new NotifyIcon
        {
            Text = "AltaDor VPN",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Visible = true
        };
        RefreshMenu();
        _notifyIcon.DoubleClick += (_, _) => ShowWindow();
    }

    /// <summary>
    /// A missing resource falls back to the key text itself, so the menu shows the key rather than
    /// a blank label.
    /// </summary>
    private static string GetString(string key) => Application.Current.TryFindResource(key)?.ToString() ?? key;

    public void RefreshMenu()
    {
        // The old menu is disposed first, so rebuilding to pick up new strings does not leave the
        // previous strip alive.
        _notifyIcon.ContextMenuStrip?.Dispose();
        var menu = new ContextMenuStrip();
        menu.Items.Add(GetString("App.TrayShow"), null, (_, _) => ShowWindow());
        // BeginInvoke queues the call on the window's dispatcher, so the click handler returns at
        // once and the method runs later on the window's thread.
        menu.Items.Add(GetString("App.TrayToggle"), null, (_, _) => _window.Dispatcher.BeginInvoke(new Action(_window.ToggleConnectionFromTray)));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(GetString("App.TrayExit"), null, (_, _) => _window.Dispatcher.BeginInvoke(new Action(_window.ExitApplication)));
        _notifyIcon.ContextMenuStrip = menu;
    }

    public void ShowWindow()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void ShowBalloon(string title, string text, ToolTipIcon icon = ToolTipIcon.Info)
    {
        _notifyIcon.ShowBalloonTip(2500, title, text, icon);
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the tray straight away.
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }
}
