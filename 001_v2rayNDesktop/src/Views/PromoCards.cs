/*
 * Builds the Avalonia controls that show promotional campaigns. Static helpers turn a PromoView
 * into card parts. PromoHost fills a placement panel from PromoService and counts impressions
 * while it is visible. PromoInterstitial covers the window with one campaign behind a close
 * countdown. Every click goes through PromoCards.Open, which counts it and then either raises
 * PremiumRequested or launches a URL that PromoPolicy accepts. Images load asynchronously and
 * their Image controls stay hidden until a bitmap decodes, so a missing image leaves no gap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using Obvora.Core.Entitlement;
using Obvora.Core.Promo;
using SR = v2rayN.Desktop.Common.SR;

namespace v2rayN.Desktop.Views;

/// <summary>Renders a single promo as a card row: image, tag, text, one CTA.</summary>
public static class PromoCards
{
    /// <summary>
    /// Raised with a source string: "promo" from Open, or whatever RequestPremium is given. What
    /// happens next is up to the subscribers.
    /// </summary>
    public static event Action<string>? PremiumRequested;

    /// <summary>
    /// Banner style puts a full-width image above the row, and Feed puts a 44px rounded thumbnail
    /// at the row's left. Passing countImpression false lets a caller count later, as PromoHost
    /// does once it is visible.
    /// </summary>
    public static Control Build(PromoView promo, PromoCardStyle style, bool countImpression = true)
    {
        var box = new StackPanel();
        if (style == PromoCardStyle.Banner && promo.ImageUrl.Length > 0)
        {
            // Hidden until LoadImageAsync assigns a bitmap, so a failed load takes up no height.
            var image = new Image { Stretch = Stretch.UniformToFill, MaxHeight = 150, IsVisible = false };
            box.Children.Add(image);
            _ = LoadImageAsync(image, promo.ImageUrl);
        }

        var row = new DockPanel
        {
            Margin = style == PromoCardStyle.Banner ? new Thickness(18, 12) : new Thickness(14, 8),
        };
        // With an empty Cta there is no button, but pressing the card still opens the promo.
        if (promo.Cta.Length > 0)
        {
            var cta = CtaButton(promo);
            cta.Margin = new Thickness(12, 0, 0, 0);
            // DockPanel docks children in the order they are added, and its last child fills what
            // is left. Adding the CTA first reserves the right edge, and the texts added last take
            // the remaining width.
            DockPanel.SetDock(cta, Dock.Right);
            row.Children.Add(cta);
        }
        if (style == PromoCardStyle.Feed && promo.ImageUrl.Length > 0)
        {
            var image = new Image { Width = 44, Height = 44, Stretch = Stretch.UniformToFill, IsVisible = false };
            var frame = new Border
            {
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = image,
            };
            DockPanel.SetDock(frame, Dock.Left);
            row.Children.Add(frame);
            _ = LoadImageAsync(image, promo.ImageUrl);
        }

        var tag = Tag();
        tag.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(tag, Dock.Left);
        row.Children.Add(tag);
        row.Children.Add(Texts(promo, wrap: style == PromoCardStyle.Banner, titleSize: 14));
        box.Children.Add(row);

        var card = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = box,
        };
        // Marks the press handled so enclosing controls do not also react to it.
        card.PointerPressed += (_, e) => { e.Handled = true; Open(promo); };
        if (countImpression)
        {
            // Counted as soon as the card is built, whether or not it is on screen yet.
            PromoStats.Instance.ImpressionOnce(promo.Placement, promo.Id);
        }

        return card;
    }

    public static Button CtaButton(PromoView promo)
    {
        var button = new Button
        {
            Content = promo.Cta,
            Classes = { "Primary" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Bound as a dynamic resource so the button picks up the current SolidButton theme and
        // follows later changes to it.
        button.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("SolidButton"));
        button.Click += (_, e) => { e.Handled = true; Open(promo); };
        return button;
    }

    public static Border Tag()
    {
        return new Border
        {
            Classes = { "promoTag" },
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = SR.PromoTag, FontSize = 11, Classes = { "cardHint" } },
        };
    }

    /// <summary>
    /// Title and body text are each skipped when empty, so the panel can come back empty. When wrap
    /// is false, each line stays single and is cut with an ellipsis.
    /// </summary>
    public static StackPanel Texts(PromoView promo, bool wrap, double titleSize)
    {
        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        if (promo.Title.Length > 0)
        {
            texts.Children.Add(new TextBlock
            {
                Text = promo.Title,
                FontSize = titleSize,
                FontWeight = FontWeight.Bold,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        if (promo.Text.Length > 0)
        {
            texts.Children.Add(new TextBlock
            {
                Text = promo.Text,
                Classes = { "cardHint" },
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        return texts;
    }

    /// <summary>
    /// Asks PromoService for a local file path, where null means no image is available. The decode
    /// runs on the thread pool so a large file does not stall the UI thread.
    /// </summary>
    public static async Task<Bitmap?> LoadBitmapAsync(string url)
    {
        var path = await PromoService.Instance.ImagePathAsync(url);
        if (path is null)
        {
            return null;
        }
        try
        {
            return await Task.Run(() => new Bitmap(path));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Obvora.PromoCards.image", ex);
            // A file that fails to decode is deleted so the same bad file is not decoded again
            // from that path; errors from the delete itself are ignored.
            try { File.Delete(path); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Build calls this without awaiting it. The continuation resumes on the caller's context, so
    /// the UI thread sets Source and visibility.
    /// </summary>
    private static async Task LoadImageAsync(Image image, string url)
    {
        var bitmap = await LoadBitmapAsync(url);
        if (bitmap is not null)
        {
            image.Source = bitmap;
            image.IsVisible = true;
        }
    }

    public static void RequestPremium(string source = "promo")
    {
        PremiumRequested?.Invoke(source);
    }

    /// <summary>
    /// The click is counted as "placement:id" before anything else. A premium action raises the
    /// event and opens no URL. Any other action launches the URL only when IsSafeUrl accepts it;
    /// otherwise the counted click is the only effect.
    /// </summary>
    public static void Open(PromoView promo)
    {
        PromoStats.Instance.Count(PromoStats.Click, $"{promo.Placement}:{promo.Id}");
        if (promo.Action == PromoPolicy.ActionPremium)
        {
            PremiumRequested?.Invoke("promo");
            return;
        }
        if (PromoPolicy.IsSafeUrl(promo.Url))
        {
            ProcUtils.ProcessStart(promo.Url);
        }
    }
}

/// <summary>Placement container that renders cached campaigns and stats impressions while visible.</summary>
public class PromoHost : StackPanel
{
    /// <summary>
    /// Hosts that do not set Placement show the home placement's promos.
    /// </summary>
    public static readonly StyledProperty<string> PlacementProperty =
        AvaloniaProperty.Register<PromoHost, string>(nameof(Placement), PromoPolicy.PlacementHome);

    public string Placement
    {
        get => GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    /// <summary>
    /// The promos from the last render joined by ToString. If two refreshes give the same key, the
    /// existing cards and their loaded images are kept instead of being rebuilt.
    /// </summary>
    private string _rendered = "";
    /// <summary>
    /// The promos currently rendered, counted again by CountImpressions whenever the viewport
    /// changes.
    /// </summary>
    private List<PromoView> _shown = [];

    public PromoHost()
    {
        Spacing = 12;
        IsVisible = false;
        // Scrolling or resizing recounts impressions, and CountImpressions returns early while the
        // host is not effectively visible.
        EffectiveViewportChanged += (_, _) => CountImpressions();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Subscribing on attach and unsubscribing on detach keeps the singletons' events from
        // holding a detached host and refreshing it.
        PromoService.Instance.Changed += QueueRefresh;
        EntitlementCoordinator.Instance.Changed += QueueRefresh;
        Refresh();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        PromoService.Instance.Changed -= QueueRefresh;
        EntitlementCoordinator.Instance.Changed -= QueueRefresh;
        base.OnDetachedFromVisualTree(e);
    }

    private void QueueRefresh()
    {
        // Post runs Refresh later on the UI thread, so Children is changed there whichever thread
        // raised Changed.
        Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
    }

    private void Refresh()
    {
        var language = AppManager.Instance.Config?.UiItem?.CurrentLanguage ?? "";
        var promos = PromoService.Instance.Current(Placement, language);
        var key = string.Join("\n", promos.Select(p => p.ToString()));
        if (key == _rendered)
        {
            return;
        }
        _rendered = key;
        Children.Clear();
        foreach (var promo in promos)
        {
            // The servers placement gets compact feed cards and every other placement gets
            // banners. Impressions are left to CountImpressions so hidden hosts count nothing.
            Children.Add(PromoCards.Build(promo, Placement == PromoPolicy.PlacementServers ? PromoCardStyle.Feed : PromoCardStyle.Banner, countImpression: false));
        }
        _shown = promos;
        // An empty result hides the whole host, Spacing included.
        IsVisible = promos.Count > 0;
        CountImpressions();
    }

    private void CountImpressions()
    {
        // IsEffectivelyVisible checks the IsVisible flags of this host and its ancestors, not
        // whether it has been scrolled into view.
        if (!IsEffectivelyVisible)
        {
            return;
        }
        foreach (var promo in _shown)
        {
            PromoStats.Instance.ImpressionOnce(promo.Placement, promo.Id);
        }
    }
}

/// <summary>Full-window scrim with one interstitial campaign and a delayed close button.</summary>
public class PromoInterstitial : Border
{
    /// <summary>
    /// True while TryShowAsync picks a campaign, loads it and runs the countdown, so overlapping
    /// calls return at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Gates closing by clicking the scrim and stays false until the countdown ends.
    /// </summary>
    private bool _closable;
    /// <summary>
    /// Completed by Close so ShowAndWaitAsync can wait until the user dismisses the sheet.
    /// </summary>
    private TaskCompletionSource? _closed;

    public PromoInterstitial()
    {
        IsVisible = false;
        // Alpha 153 of 255 makes a 60% black scrim.
        Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0));
        PointerPressed += (_, e) => { e.Handled = true; if (_closable) Close(); };
    }

    /// <summary>
    /// A call made while a waited-on interstitial is showing joins the existing wait. A call made
    /// while one is loading, or while one is shown with no wait, returns at once. Otherwise it
    /// creates the completion, tries to show, and waits only if something appeared.
    /// RunContinuationsAsynchronously keeps the waiting caller from resuming inline inside Close.
    /// </summary>
    public async Task ShowAndWaitAsync(string trigger, int minSeconds = 0)
    {
        if (IsVisible && _closed is { } current)
        {
            await current.Task;
            return;
        }
        if (_busy || IsVisible)
        {
            return;
        }
        _closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await TryShowAsync(trigger, minSeconds);
        if (IsVisible)
        {
            await _closed.Task;
        }
        // Cleared so the next call starts a fresh wait; this also runs when nothing was shown.
        _closed = null;
    }

    /// <summary>
    /// Returns without showing when there is no campaign, or when there is neither an image nor a
    /// title. When something is shown, it returns after the countdown, not when the sheet closes.
    /// </summary>
    public async Task TryShowAsync(string trigger, int minSeconds = 0)
    {
        if (_busy || IsVisible)
        {
            return;
        }
        _busy = true;
        try
        {
            var language = AppManager.Instance.Config?.UiItem?.CurrentLanguage ?? "";
            var promo = PromoService.Instance.NextInterstitial(trigger, language);
            if (promo is null)
            {
                return;
            }
            // A failed image falls back to a text-only sheet, provided there is a title.
            var bitmap = promo.ImageUrl.Length > 0 ? await PromoCards.LoadBitmapAsync(promo.ImageUrl) : null;
            if (bitmap is null && promo.Title.Length == 0)
            {
                return;
            }

            var close = new Button
            {
                Classes = { "promoClose" },
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8),
                IsEnabled = false,
            };
            close.Click += (_, e) => { e.Handled = true; Close(); };

            var textStack = new StackPanel { Spacing = 10, Margin = new Thickness(22, 16, 22, 20) };
            var tag = PromoCards.Tag();
            tag.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(tag, Dock.Left);
            var top = new DockPanel();
            top.Children.Add(tag);
            top.Children.Add(PromoCards.Texts(promo, wrap: true, titleSize: 17));
            textStack.Children.Add(top);
            if (promo.Cta.Length > 0)
            {
                var cta = PromoCards.CtaButton(promo);
                cta.HorizontalAlignment = HorizontalAlignment.Stretch;
                cta.HorizontalContentAlignment = HorizontalAlignment.Center;
                // Closes the interstitial after the CTA's own Open runs. The CTA marks its click
                // handled so the sheet's press handler does not open the promo a second time, so
                // this handler asks for handled clicks too.
                cta.AddHandler(Button.ClickEvent, (_, _) => Close(), handledEventsToo: true);
                textStack.Children.Add(cta);
            }

            var body = new StackPanel();
            if (bitmap is not null)
            {
                body.Children.Add(new Image { Source = bitmap, Stretch = Stretch.UniformToFill, MaxHeight = 320 });
            }
            body.Children.Add(textStack);

            var sheet = new Border
            {
                Classes = { "card" },
                Padding = new Thickness(0),
                ClipToBounds = true,
                Width = 460,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Panel { Children = { body, close } },
            };
            // A press anywhere on the sheet opens the promo and closes it, even during the
            // countdown.
            sheet.PointerPressed += (_, e) => { e.Handled = true; PromoCards.Open(promo); Close(); };
            Child = sheet;
            _closable = false;
            IsVisible = true;
            // The shown record goes to PromoService, and the impression is counted under the
            // "interstitial:" key.
            PromoService.Instance.RecordInterstitialShown(promo.Id);
            PromoStats.Instance.Count(PromoStats.Impression, "interstitial:" + promo.Id);

            // The countdown is the larger of the campaign's value and the caller's minimum. For
            // example, 3 and 5 give 5, so the button shows 5, 4, 3, 2, 1. The loop stops early if
            // a click has already closed the sheet.
            var left = Math.Max(promo.CloseAfterSeconds, minSeconds);
            while (left > 0 && IsVisible)
            {
                close.Content = left.ToString();
                await Task.Delay(1000);
                left--;
            }
            close.Content = "✕";
            close.IsEnabled = true;
            ToolTip.SetTip(close, SR.PromoCloseOnce);
            _closable = true;
        }
        catch (Exception ex)
        {
            // On a failure the error is logged and Close runs, which also releases anyone waiting.
            Logging.SaveLog("Obvora.PromoInterstitial", ex);
            Close();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Clearing Child means each show builds a new sheet. TrySetResult does nothing when the wait
    /// was already completed, and the null check skips it when no one is waiting.
    /// </summary>
    private void Close()
    {
        IsVisible = false;
        Child = null;
        _closed?.TrySetResult();
    }
}
