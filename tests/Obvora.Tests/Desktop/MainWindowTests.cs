/*
 * Checks that the main window shows four tab headers and its title. It also checks each extra
 * language table against the English source: every English key must appear as a string literal in
 * SR.cs with newlines escaped, every translation must keep the same placeholders, and switching
 * the language must change what SR returns.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ServiceLib.Manager;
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

    [Fact]
    public void Extra_languages_take_the_pages_texts_from_their_tables()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until it reaches the folder holding Program.slnx.
        while (!File.Exists(Path.Combine(root, "Program.slnx")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        }
        var source = File.ReadAllText(Path.Combine(root, "001_v2rayNDesktop", "src", "Common", "SR.cs"));
        var ui = AppManager.Instance.Config.UiItem;
        try
        {
            foreach (var language in SR.ExtraLanguages)
            {
                var table = SR.ExtraTable(language);
                foreach (var (english, text) in table)
                {
                    // Newlines are escaped to match how they are written inside the source
                    // literal.
                    Assert.Contains("\"" + english.Replace("\n", "\\n") + "\"", source);
                    // Placeholders are compared after sorting, so a translation may reorder them
                    // but must keep each one.
                    Assert.Equal(Placeholders(english), Placeholders(text));
                }
                ui.CurrentLanguage = language;
                Assert.Equal([table["Home"], table["Add server"], table["Redeem code"], table["Language"]], [SR.Home, SR.AddNode, SR.RedeemCode, SR.Language]);
                Assert.NotEqual("Language", SR.Language);
            }
        }
        finally
        {
            // An empty language restores the default for later tests.
            ui.CurrentLanguage = "";
        }
    }

    /// <summary>
    /// Sorted list of the numbered placeholders such as {0} found in a text.
    /// </summary>
    private static List<string> Placeholders(string text) => Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order().ToList();
}
