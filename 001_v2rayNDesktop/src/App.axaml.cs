using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Obvora.Core.Stats;
using ServiceLib.Manager;
using v2rayN.Desktop.Views;

namespace v2rayN.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            // The core is a separate process; it goes with the program, and the traffic history is saved.
            desktop.Exit += (_, _) =>
            {
                TrafficHistory.Instance.Save();
                CoreManager.Instance.CoreStop().Wait();
            };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
