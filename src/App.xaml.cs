/*
 * Starts the application with a handler that turns unhandled UI-thread exceptions into warning
 * boxes, then shows the main window; also swaps the light and dark palettes.
 */
using System;
using System.Windows;

namespace QuietTunnel;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking it handled keeps the application running after the warning.
            args.Handled = true;
            MessageBox.Show(args.Exception.Message, "QuietTunnel", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        new MainWindow().Show();
    }

    public static void ApplyTheme(bool dark)
    {
        // Replaces only the first merged dictionary, so the palette must sit at index 0.
        Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri(dark ? "Theme/PaletteDark.xaml" : "Theme/Palette.xaml", UriKind.RelativeOrAbsolute)
        };
    }
}
