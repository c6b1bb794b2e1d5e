namespace v2rayN.Desktop.Views;

/// <summary>
/// Async logo cache keyed by URL. Each URL is loaded once; the callback runs on
/// the UI thread when a bitmap arrives.
/// </summary>
internal static class SiteLogoCache
{
    private static readonly object _sync = new();
    private static readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap?> _loaded = new();
    private static readonly HashSet<string> _loading = new();

    public static Avalonia.Media.Imaging.Bitmap? Get(string url, Action onLoaded)
    {
        lock (_sync)
        {
            if (_loaded.TryGetValue(url, out var bmp))
            {
                return bmp;
            }

            // An address that is already loading returns null without starting a second load; only
            // the first caller's onLoaded is ever used.
            if (!_loading.Add(url))
            {
                return null;
            }
        }

        _ = LoadAsync(url, onLoaded);
        return null;
    }

    private static async Task LoadAsync(string url, Action onLoaded)
    {
        var bmp = await PromoCards.LoadBitmapAsync(url);
        lock (_sync)
        {
            // A null result is cached too, so a failed address is not tried again and every later
            // Get returns null for it.
            _loaded[url] = bmp;
            _loading.Remove(url);
        }

        // The callback only runs when a bitmap arrived, so no refresh happens for a failed load.
        if (bmp is not null)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(onLoaded);
        }
    }
}
