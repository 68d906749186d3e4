/*
 * The start. OnStartup reads the options, builds the services, the main window and the tray icon,
 * starts the watcher and shows the window. The window only hides when closed, so the app ends
 * through Quit, from the tray menu. With --screenshot FILE it instead renders the window, or the
 * dialog --dialog NAME opens for --app APPID, to a PNG and ends, without a network call.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace VersionLock.App;

public partial class App : Application
{
    private static readonly TimeSpan WatchInterval = TimeSpan.FromMinutes(5);

    private AppServices? _services;
    private MainWindow? _window;
    private TrayIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var options = AppOptions.Parse(e.Args);
        _services = new AppServices(options);
        _window = new MainWindow(_services);

        if (options.Screenshot is not null)
        {
            _ = ScreenshotAsync(_window, options);
            return;
        }

        _tray = new TrayIcon(_window, _services);
        _services.Watcher?.Start(WatchInterval);
        _window.Show();
        _window.AfterStartup();
    }

    /// <summary>Ends the app: the window closes for real, the tray icon goes and the watcher stops.</summary>
    public void Quit()
    {
        _window?.PrepareToQuit();
        _tray?.Dispose();
        _services?.Watcher?.Dispose();
        Shutdown();
    }

    private async Task ScreenshotAsync(MainWindow window, AppOptions options)
    {
        window.Show();
        Window shown = window;
        if (options.Dialog is not null && window.OpenDialogForScreenshot(options.Dialog, options.AppId ?? "") is { } dialog)
        {
            dialog.Owner = window;
            dialog.Show();
            shown = dialog;
        }
        // Gives Loaded handlers, such as the rollback preview, time to fill the dialog.
        await Task.Delay(TimeSpan.FromSeconds(2));
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

        var content = (FrameworkElement)shown.Content;
        var dpi = VisualTreeHelper.GetDpi(shown);
        var size = new Rect(0, 0, content.ActualWidth, content.ActualHeight);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, size);
            dc.DrawRectangle(new VisualBrush(content), null, size);
        }
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * dpi.DpiScaleX), (int)Math.Ceiling(size.Height * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(options.Screenshot!)) png.Save(file);
        Quit();
    }
}
