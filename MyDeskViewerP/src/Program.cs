/*
 * Starts the desktop app. Diagnostics and remote logging are set up before Avalonia runs, and App
 * then opens MainWindow with the Fluent theme in its light variant.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using elmetix;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerP;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        StabilityDiagnostics.Initialize(() => MacRuntimeDiagnostics.DebugEnabled);
        // The remote log goes to the account API's host.
        elogService.Configure(api.BaseAddress.Host);
        // Returns only when the desktop lifetime ends, which by default is after the last window
        // closes.
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
    }
}

internal sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // MainWindow is created only under the classic desktop lifetime.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
