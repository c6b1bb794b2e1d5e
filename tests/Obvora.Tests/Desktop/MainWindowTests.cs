using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using v2rayN.Desktop.Common;
using v2rayN.Desktop.Views;

namespace Obvora.Tests.Desktop;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Main_window_shows_the_four_pages()
    {
        var window = Ui.OpenMainWindow();

        var tabs = window.FindControl<TabControl>("tabPages")!;
        var headers = tabs.Items.Cast<TabItem>().Select(t => t.Header).ToList();
        Assert.Equal([SR.Home, SR.Servers, SR.Premium, SR.Settings], headers);
        Assert.Equal(SR.AppMenu, window.Title);
        window.Close();
    }
}
