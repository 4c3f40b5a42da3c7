/*
 * Loads the application's XAML, then, under a classic desktop lifetime, opens a main window built
 * with the preview flag taken from Program.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace BrariVio.Linux.Desktop;

public sealed class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(Program.Preview);

        base.OnFrameworkInitializationCompleted();
    }
}
