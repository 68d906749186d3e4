/*
 * Keeps a notification-area icon tied to the main window and the optional update watcher. The
 * constructor builds the icon and its menu, sends left clicks and balloon clicks to ShowFromTray,
 * and passes both window tray tips and watcher events to Show. Watcher events go through the
 * window's Dispatcher before showing a balloon and refreshing the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using VersionLock.Core;
using WinForms = System.Windows.Forms;

namespace VersionLock.App;

/// <summary>
/// The notification area icon. It tells you a snapshot was taken, failed, or an update
/// arrived, and clicking it brings the window back.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly MainWindow _window;
    private readonly AppServices _services;

    public TrayIcon(MainWindow window, AppServices services)
    {
        _window = window;
        _services = services;

        // The icon comes from the application's packed resource, sized to the system small-icon
        // size. The icon reads the stream whole, so the stream is released when this ends.
        using Stream stream = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/VersionLock.ico")).Stream;
        _icon = new WinForms.NotifyIcon
        {
            Icon = new Icon(stream, WinForms.SystemInformation.SmallIconSize),
            Text = "Version Lock",
            Visible = true,
            ContextMenuStrip = new WinForms.ContextMenuStrip(),
        };
        _icon.ContextMenuStrip.Items.Add("Open Version Lock", null, (_, _) => window.ShowFromTray());
        // CheckNow runs on the thread pool so the menu closes at once, and nothing runs when there
        // is no watcher.
        _icon.ContextMenuStrip.Items.Add("Check for updates now", null,
            (_, _) => System.Threading.Tasks.Task.Run(() => services.Watcher?.CheckNow()));
        _icon.ContextMenuStrip.Items.Add(new WinForms.ToolStripSeparator());
        _icon.ContextMenuStrip.Items.Add("Quit (stops watching)", null,
            (_, _) => ((App)Application.Current).Quit());

        _icon.MouseClick += (_, e) =>
        {
            // Only left clicks open the window; the context menu handles right clicks.
            if (e.Button == WinForms.MouseButtons.Left) window.ShowFromTray();
        };
        _icon.BalloonTipClicked += (_, _) => window.ShowFromTray();

        window.TrayTip += (_, tip) => Show(tip.Title, tip.Text, tip.Warning);

        // Without a watcher, only the window's own tips reach the tray.
        if (services.Watcher == null) return;
        services.Watcher.Event += (_, e) =>
        {
            // BeginInvoke moves the work onto the window's thread, because the balloon and Refresh
            // touch UI and Event may be raised elsewhere.
            window.Dispatcher.BeginInvoke(() =>
            {
                var title = e.Kind switch
                {
                    WatchEventKind.SnapshotTaken => "Snapshot taken",
                    WatchEventKind.SnapshotFailed => "Snapshot failed",
                    _ => "Game updated",
                };
                // Every kind except Snapshot, game updates included, uses the warning icon.
                Show(title, e.Message, warning: e.Kind != WatchEventKind.SnapshotTaken);
                window.Refresh();
            });
        };
    }

    public void Show(string title, string text, bool warning = false)
    {
        // Asks for the balloon to stay 8000 milliseconds.
        _icon.ShowBalloonTip(8000, title, text,
            warning ? WinForms.ToolTipIcon.Warning : WinForms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        // The icon doesn't release its image or its menu itself.
        _icon.Icon?.Dispose();
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
