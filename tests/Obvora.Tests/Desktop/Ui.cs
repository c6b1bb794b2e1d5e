using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Obvora.Core.Entitlement;
using v2rayN.Desktop.Views;
using Common = v2rayN.Desktop.Common;

namespace Obvora.Tests.Desktop;

/// <summary>What a user does in a headless window: wait for a state, find a control, click it.</summary>
internal static class Ui
{
    /// <summary>Opens the main window as the program does.</summary>
    public static MainWindow OpenMainWindow()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>Opens the main window on a page once its launch refresh of the free servers has ended.</summary>
    public static async Task<MainWindow> OpenAsync(int page = 0)
    {
        var window = OpenMainWindow();
        window.FindControl<TabControl>("tabPages")!.SelectedIndex = page;
        var home = window.Home;
        await Until(() => home.FreeServersText.Length > 0 && !home.IsRefreshing
            && home.FreeServersText != Common.SR.Refreshing && home.FreeServersText != string.Format(Common.SR.ServerCount, 0));
        await Settle();
        return window;
    }

    /// <summary>The notices the window shows now.</summary>
    public static string Notices(MainWindow window) => Find<StackPanel>(window, "pnlNotices").GetVisualDescendantsText();

    /// <summary>Stores an entitlement (an hour unless told), as a verified grant would; the test clears it.</summary>
    public static void Entitle(long validMillis = 3_600_000)
    {
        var now = EntitlementStore.Now();
        EntitlementStore.Store(new DefinitiveVerification(true, now, now + validMillis, ExternalEntitlementApi.Source), now + 86_400_000);
    }

    public static async Task Until(Func<bool> done, int seconds = 20, Func<string>? state = null)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(done(), state?.Invoke());
    }

    /// <summary>Lets posted work run, as the time between two clicks of a user does.</summary>
    public static async Task Settle()
    {
        for (var i = 0; i < 5; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    public static T Find<T>(Visual root, string name) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(c => c.Name == name);

    public static T Find<T>(Visual root, Func<T, bool> match) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(match);

    public static Task SetClipboard(Visual visual, string text) => Common.AvaUtils.SetClipboardData(visual, text);

    /// <summary>Runs what a click runs: the bound command, else the click handlers.</summary>
    public static void Click(Button button)
    {
        if (button.Command is { } command)
        {
            command.Execute(button.CommandParameter);
        }
        else
        {
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }

    public static IEnumerable<T> GetVisualDescendantsOfType<T>(this Visual root) => root.GetVisualDescendants().OfType<T>();

    /// <summary>All text the visual shows, one text block a line.</summary>
    public static string GetVisualDescendantsText(this Visual root) =>
        string.Join("\n", root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
}
