/*
 * Starts the launcher. It first installs a handler that shows any unexpected UI-thread exception
 * in a message box, then loads the stored settings and builds the main window from them. If the
 * command line holds "--bild" followed by a path, the window is never shown: its content is laid
 * out off-screen, saved as a PNG at that path, and the application shuts down. Otherwise the
 * window is shown normally.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Silently.Launcher.Services;

namespace Silently.Launcher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Setting Handled keeps the application running after the message box instead of letting
        // the exception end the process.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                "Der Launcher hat einen unerwarteten Fehler festgestellt.\n\n" + args.Exception.Message,
                "SILENTLY Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            args.Handled = true;
        };

        var settings = LauncherSettingsStore.Load();
        var window = new MainWindow(settings);
        MainWindow = window;

        // The output path is the argument right after the flag, so a trailing "--bild" with
        // nothing after it leads to a normal start.
        var bildIndex = Array.IndexOf(e.Args, "--bild");
        if (bildIndex >= 0 && bildIndex + 1 < e.Args.Length
            && window.Content is FrameworkElement oberflaeche)
        {
            var size = new Size(window.Width, window.Height);
            // An element can have only one logical parent, so the content must leave the window
            // before the Border can take it as its child.
            window.Content = null;
            Border exportRoot = new() { Background = window.Background, Child = oberflaeche, Width = size.Width, Height = size.Height };
            // Foreground and font family are inherited values, so setting them on the new root
            // keeps the text looking as it does inside the window.
            TextElement.SetForeground(exportRoot, window.Foreground);
            TextElement.SetFontFamily(exportRoot, window.FontFamily);
            // The tree is never shown, so layout must be run by hand; without Measure and Arrange
            // it would render with zero size.
            exportRoot.Measure(size);
            exportRoot.Arrange(new Rect(size));
            exportRoot.UpdateLayout();

            // At 96 DPI one device-independent unit is one pixel, so a 1280×720 window gives a
            // 1280×720 PNG; fractional sizes are truncated.
            RenderTargetBitmap bitmap = new(
                (int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(exportRoot);
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create overwrites a file that already exists at that path.
            using var stream = File.Create(e.Args[bildIndex + 1]);
            encoder.Save(stream);
            Shutdown();
            return;
        }

        window.Show();
    }
}
