/*
 * Builds a modal dialog with two tabs. One tab takes pasted share links and passes them to an
 * injected import function. The other lets the user pick a protocol, then closes the dialog and
 * returns that protocol type to the caller. Pasted text goes through NodeLinkInput.Parse before
 * any import, and an invalid line or empty input shows an inline error instead. A _busy flag
 * blocks re-entry into ImportAsync and cancels closing while an import is awaited. On success a
 * notice reports a full or partial import and the window closes without a result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Resx;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Modal "Add Node" window: paste multiple share links in one shot, or pick a protocol
/// to create a single node manually.
/// </summary>
public sealed class AddNodeWindow : Window
{
    /// <summary>Imports the given links and returns the imported count.</summary>
    private readonly Func<string, Task<int>> _import;

    private readonly TextBox _links;
    private readonly TextBlock _error;
    private readonly Button _add;
    private readonly Button _paste;
    private readonly Button _manual;
    /// <summary>
    /// True only while ImportAsync awaits _import. ImportAsync reads it to ignore repeated clicks,
    /// and the Closing handler reads it to veto closing.
    /// </summary>
    private bool _busy;

    /// <param name="import">
    /// Action that imports the given links and returns the number of configs saved.
    /// </param>
    public AddNodeWindow(Func<string, Task<int>> import)
    {
        _import = import;
        Title = SR.AddNode;
        Width = 640;
        MinWidth = 480;
        // Width stays fixed at 640, but height follows the content, so showing or hiding the error
        // text resizes the window vertically.
        SizeToContent = SizeToContent.Height;
        CanMinimize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _links = new TextBox
        {
            Name = "nodeLinks",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 240,
            VerticalContentAlignment = VerticalAlignment.Top,
            PlaceholderText = SR.NodeLinksPlaceholder
        };
        // Show the vertical scrollbar once the pasted text outgrows the box.
        _links.SetValue(Avalonia.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty,
            Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        _error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.IndianRed,
            IsVisible = false
        };
        _paste = new Button { Content = SR.PasteClipboard };
        _add = new Button
        {
            Name = "addNodeLinks",
            Content = new TextBlock { Text = SR.AddNodeLinks, Foreground = Brushes.White },
            Classes = { "Primary" }
        };
        _manual = new Button
        {
            Name = "manualNodeContinue",
            Content = new TextBlock { Text = SR.Continue, Foreground = Brushes.White },
            Classes = { "Primary" },
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // Items are ProtocolOption records, whose ToString returns Label, so the combo box shows
        // the label text. Index 0 preselects VLESS, so Continue has a selection from the start.
        var protocols = new ComboBox
        {
            Name = "nodeProtocol",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[]
            {
                new ProtocolOption(EConfigType.VLESS, "VLESS"),
                new ProtocolOption(EConfigType.VMess, "VMess"),
                new ProtocolOption(EConfigType.Trojan, "Trojan"),
                new ProtocolOption(EConfigType.Shadowsocks, "Shadowsocks"),
                new ProtocolOption(EConfigType.SOCKS, "SOCKS"),
                new ProtocolOption(EConfigType.HTTP, "HTTP"),
                new ProtocolOption(EConfigType.Hysteria2, "Hysteria2"),
                new ProtocolOption(EConfigType.WireGuard, "WireGuard")
            },
            SelectedIndex = 0
        };

        // Any change to the text hides a stale error. This includes the assignment made by the
        // paste handler.
        _links.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                _error.IsVisible = false;
            }
        };
        // A blank or whitespace-only clipboard leaves the box untouched and shows
        // NodeLinkRequired. Otherwise the clipboard text replaces, rather than appends to,
        // whatever is already in the box.
        _paste.Click += async (_, _) =>
        {
            try
            {
                var text = await AvaUtils.GetClipboardData(this);
                if (string.IsNullOrWhiteSpace(text))
                {
                    ShowError(SR.NodeLinkRequired);
                    return;
                }

                _links.Text = text;
                _links.Focus();
            }
            catch (Exception ex)
            {
                // Clipboard failures are logged and shown only as a generic failure message. The
                // window stays open.
                Logging.SaveLog("AddNodeWindow.Clipboard", ex);
                ShowError(ResUI.OperationFailed);
            }
        };
        _add.Click += async (_, _) => await ImportAsync();
        _manual.Click += (_, _) =>
        {
            // The pattern test skips a null or unexpected selection. Close(option.Type) ends the
            // dialog with the chosen EConfigType as its result, while the link path closes with no
            // result, so the caller can tell the two apart.
            if (protocols.SelectedItem is ProtocolOption option)
            {
                Close(option.Type);
            }
        };

        var tabs = new TabControl
        {
            Name = "addNodeTabs",
            Items =
            {
                new TabItem
                {
                    Header = SR.PasteNodeLinks,
                    Content = new StackPanel
                    {
                        Spacing = 12,
                        Margin = new Thickness(0, 16, 0, 0),
                        Children =
                        {
                            new TextBlock
                            {
                                Text = SR.NodeLinksHint,
                                TextWrapping = TextWrapping.Wrap,
                                Classes = { "cardHint" }
                            },
                            _links,
                            _error,
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children = { _paste, _add }
                            }
                        }
                    }
                },
                new TabItem
                {
                    Header = SR.ManualNode,
                    Content = new StackPanel
                    {
                        Spacing = 12,
                        Margin = new Thickness(0, 16, 0, 0),
                        Children =
                        {
                            new TextBlock
                            {
                                Text = SR.ManualNodeHint,
                                TextWrapping = TextWrapping.Wrap,
                                Classes = { "cardHint" }
                            },
                            new TextBlock { Text = SR.NodeProtocol },
                            protocols,
                            _manual
                        }
                    }
                }
            }
        };

        // IsCancel lets the Escape key trigger this button. Escape still goes through Closing, so
        // it is refused while _busy is set.
        var cancel = new Button { Content = ResUI.TbCancel, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = SR.AddNode, Classes = { "pageTitle" } },
                tabs,
                cancel
            }
        };

        // Puts the caret in the links box as soon as the dialog appears, so links can be pasted
        // right away.
        Opened += (_, _) => _links.Focus();
        // Block closing (dismiss button included) while an import is in flight.
        Closing += (_, e) => e.Cancel = _busy;
    }

    /// <summary>
    /// Errors share one TextBlock, so a new message overwrites the previous one.
    /// </summary>
    private void ShowError(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }

    /// <summary>
    /// Checks run in order: re-entry guard, parse, invalid-line check, empty check. Only then are
    /// the controls locked and _import awaited. Every early return leaves _busy false and the
    /// controls enabled.
    /// </summary>
    private async Task ImportAsync()
    {
        if (_busy)
        {
            return;
        }

        var input = Obvora.Core.Nodes.NodeLinkInput.Parse(_links.Text);

        // Any invalid line stops the whole import, even when other lines are valid, so nothing is
        // saved. The message names the offending line.
        if (input.InvalidLine is { } invalidLine)
        {
            var message = string.Format(SR.InvalidNodeLinkLine, invalidLine);
            if (input.UnsupportedProtocol is { } protocol)
            {
                // Extra detail appears only when the parser reports an unsupported protocol. The
                // message names the Xray core.
                message += "\n" + string.Format(ResUI.MsgCoreNotSupportProtocol, ECoreType.Xray, protocol);
            }

            ShowError(message);
            return;
        }
        // Reached when no line is invalid but parsing yielded no links, for example when the text
        // is empty or whitespace only.
        if (input.Count == 0)
        {
            ShowError(SR.NodeLinkRequired);
            return;
        }

        _busy = true;
        // Chained assignment disables all four interactive controls at once, so the text cannot
        // change and no other action starts mid-import.
        _links.IsEnabled = _add.IsEnabled = _paste.IsEnabled = _manual.IsEnabled = false;
        try
        {
            // The parsed links are passed as a single string. The return value is taken as the
            // count of saved configs.
            var imported = await _import(input.Links);
            // A zero or negative count counts as failure. The window stays open with the links
            // intact so the user can edit and retry.
            if (imported <= 0)
            {
                ShowError(ResUI.OperationFailed);
                return;
            }

            // Example: 5 parsed links with 3 imported selects the partial message, with arguments
            // 3 and 2. 5 of 5 selects the full message with 5.
            NoticeManager.Instance.Enqueue(imported == input.Count
                ? string.Format(SR.NodeLinksImported, imported)
                : string.Format(SR.NodeLinksPartlyImported, imported, input.Count - imported));

            // Clear the flag so the Closing handler lets the window close.
            _busy = false;
            // This runs after _busy was cleared, so the Closing handler lets it through.
            Close();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("AddNodeWindow.Import", ex);
            ShowError(ResUI.OperationFailed);
        }
        finally
        {
            // Runs on every exit, including the early return after a failed count and after Close.
            // It resets the flag and re-enables the controls.
            _busy = false;
            _links.IsEnabled = _add.IsEnabled = _paste.IsEnabled = _manual.IsEnabled = true;
        }
    }

    /// <summary>
    /// The type is private to this window. Its only job is to pair an enum value with a display
    /// label for the protocol list.
    /// </summary>
    private sealed record ProtocolOption(ServiceLib.Enums.EConfigType Type, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }
}
