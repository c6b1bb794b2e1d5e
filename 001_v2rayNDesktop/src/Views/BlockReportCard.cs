/*
 * Shows the weekly privacy report card only while the user is entitled and BlockStatsPolicy
 * returns a pending report for now; otherwise the card hides and drops its content. While
 * attached, it refreshes on block-stat and entitlement changes and rebuilds its whole content each
 * time.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obvora.Core.Entitlement;
using Obvora.Core.Security;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

/// <summary>Paid-only weekly privacy report.</summary>
public class BlockReportCard : Border
{
    public BlockReportCard()
    {
        Classes.Add("card");
        // Starts hidden so nothing appears before the first Refresh runs on attach.
        IsVisible = false;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Handlers are added only while attached and removed on detach, so a card that is off
        // screen is not updated or kept alive by these events.
        BlockStats.Changed += QueueRefresh;
        EntitlementCoordinator.Instance.Changed += QueueRefresh;
        // Refreshes at once so the card matches current state without waiting for an event.
        Refresh();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        BlockStats.Changed -= QueueRefresh;
        EntitlementCoordinator.Instance.Changed -= QueueRefresh;
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Change events may arrive off the UI thread, so Refresh is posted to the dispatcher, where
    /// controls may be touched.
    /// </summary>
    private void QueueRefresh() => Dispatcher.UIThread.Post(Refresh);

    private void Refresh()
    {
        var stats = BlockStats.Current;
        // Without entitlement the policy is not consulted and report stays null.
        var report = EntitlementStore.IsEntitled()
            ? BlockStatsPolicy.PendingWeeklyReport(stats, DateTime.Now)
            : null;
        if (report is null)
        {
            IsVisible = false;
            Child = null;
            return;
        }
        var (week, blocked) = report.Value;

        var gotIt = new Button
        {
            Content = SR.GotIt,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // Acknowledges the week captured for this card, not whatever week is pending when clicked.
        gotIt.Click += (_, _) => BlockStats.AcknowledgeWeeklyReport(week);

        var mark = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.Parse("#1F10B981"))
        };
        mark.Child = new TextBlock
        {
            Text = "✓",
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#10B981")),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var panel = new DockPanel();
        // Docked children go in first so the undocked stack panel, added last, fills the remaining
        // middle space.
        DockPanel.SetDock(gotIt, Dock.Right);
        DockPanel.SetDock(mark, Dock.Left);
        panel.Children.Add(gotIt);
        panel.Children.Add(mark);
        panel.Children.Add(new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = SR.WeeklyReportTitle, FontWeight = FontWeight.Bold },
                new TextBlock
                {
                    Text = string.Format(SR.WeeklyReportText, blocked, stats.Total),
                    Classes = { "cardHint" },
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }
            }
        });

        Child = panel;
        IsVisible = true;
    }
}
