using Avalonia;
using ReactiveUI.Avalonia;

namespace v2rayN.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // An unhandled exception is reported before the process ends (silent while GA4 is not configured).
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Obvora.Core.Telemetry.Ga4Telemetry.Instance.ReportCrash((Exception)e.ExceptionObject, "unhandled");
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI(_ => { });
    }
}
