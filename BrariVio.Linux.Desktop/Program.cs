using Avalonia;

namespace BrariVio.Linux.Desktop;

public static class Program
{
    /// <summary>
    /// Set only in Main, before the app starts, so it stays fixed for the whole process.
    /// </summary>
    public static bool Preview { get; private set; }
    [System.STAThread]
    public static void Main(string[] args)
    {
        // Preview is for a developer who explicitly wants the interface preview outside Linux.
        // It must never intercept a Linux runtime failure and hide why the real app could not start.
        Preview = args.Contains("--preview") || !OperatingSystem.IsLinux();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
