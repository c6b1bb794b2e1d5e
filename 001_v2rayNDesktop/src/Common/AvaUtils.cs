using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace v2rayN.Desktop.Common;

public static class AvaUtils
{
    /// <summary>The clipboard text of the visual's window, or null when there is none.</summary>
    public static async Task<string?> GetClipboardData(Visual? visual)
    {
        var clipboard = TopLevel.GetTopLevel(visual)?.Clipboard;
        return clipboard is null ? null : await clipboard.TryGetTextAsync();
    }

    public static async Task SetClipboardData(Visual? visual, string text)
    {
        var clipboard = TopLevel.GetTopLevel(visual)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
