/*
 * Builds a traffic statistics window and refreshes it once a second from the shared TrafficHistory
 * instance. The constructor lays out three cards inside a scroll viewer: text lines for live
 * speed, today's usage and total usage, then a line chart for the last hour and a bar chart for
 * the last 30 days. The Opened and Closed events start and stop a one-second timer that calls
 * Update. Update reads speed, totals and history series, then pushes values, labels and a value
 * formatter into each SimpleChart before calling Refresh.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using v2rayN.Desktop.Common;
using Obvora.Core.Stats;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

public sealed class TrafficWindow : Window
{
    private readonly TextBlock _speed;
    private readonly TextBlock _today;
    private readonly TextBlock _total;
    private readonly SimpleChart _speedChart;
    private readonly SimpleChart _dayChart;
    private readonly Avalonia.Threading.DispatcherTimer _timer;

    public TrafficWindow()
    {
        _speed = new TextBlock { FontSize = 26, FontWeight = FontWeight.Bold };
        _today = new TextBlock { FontSize = 13, Opacity = 0.7 };
        _total = new TextBlock { FontSize = 13, Opacity = 0.7 };

        _speedChart = new SimpleChart { Height = 200 };
        _dayChart = new SimpleChart { Height = 200, Bars = true };

        _timer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        Title = SR.TrafficAnalysis;
        Width = 720;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var scroll = new ScrollViewer();
        var root = new StackPanel { Margin = new Thickness(24), Spacing = 16 };

        root.Children.Add(Section(SR.LiveSpeed, new StackPanel
        {
            Spacing = 4,
            Children = { _speed, _today, _total }
        }));

        root.Children.Add(Section(SR.SpeedLastHour, Legend(_speedChart)));
        root.Children.Add(Section(SR.TrafficLast30Days, Legend(_dayChart)));

        scroll.Content = root;
        Content = scroll;

        // Both the first refresh and every later one go through Update, so labels and charts are
        // always filled the same way.
        _timer.Tick += (_, _) => Update();
        // Calling Update before starting the timer fills the window right away instead of leaving
        // it blank until the first tick one second later.
        Opened += (_, _) => { Update(); _timer.Start(); };
        // Stopping the timer on close keeps it from calling Update for a window that is no longer
        // shown.
        Closed += (_, _) => _timer.Stop();
    }

    private static Border Section(string title, Control body)
    {
        var card = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(18, 14)
        };
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
            FontSize = 14
        });
        stack.Children.Add(body);
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// The legend labels the chart's primary colour as download and the secondary as upload, so
    /// Update must assign download data to Primary for the legend to match.
    /// </summary>
    private static StackPanel Legend(SimpleChart chart)
    {
        var panel = new StackPanel { Spacing = 6 };
        var items = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Children =
            {
                LegendItem(chart.PrimaryColor, SR.Download),
                LegendItem(chart.SecondaryColor, SR.Upload)
            }
        };
        panel.Children.Add(items);
        panel.Children.Add(chart);
        return panel;
    }

    private static StackPanel LegendItem(Color color, string text)
    {
        var dot = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center
        };
        var label = new TextBlock { Text = text, FontSize = 12, Opacity = 0.7 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(dot);
        row.Children.Add(label);
        return row;
    }

    /// <summary>
    /// Formats a kibibyte amount by dividing by 1024 until it is below 1024 or the unit reaches TB.
    /// For example, 1536 becomes "1.5 MB".
    /// </summary>
    private static string HumanKib(double kib)
    {
        if (kib <= 0) return "0 B";
        // Amounts under one KiB are shown as whole bytes, so 0.5 becomes "512 B".
        if (kib < 1) return $"{kib * 1024:f0} B";
        var units = new[] { "KB", "MB", "GB", "TB" };
        var i = 0;
        while (kib >= 1024 && i < units.Length - 1)
        {
            kib /= 1024;
            i++;
        }
        return $"{kib:f1} {units[i]}";
    }

    private void Update()
    {
        var history = TrafficHistory.Instance;
        var (up, down) = history.LiveSpeed();
        _speed.Text = $"↓ {Utils.HumanFy(down)}/s   ↑ {Utils.HumanFy(up)}/s";

        var today = history.Today();
        _today.Text = string.Format(SR.TodayUsage,
            Utils.HumanFy(today.Down + today.Up),
            Utils.HumanFy(today.Down),
            Utils.HumanFy(today.Up));

        var total = history.Total();
        _total.Text = string.Format(SR.TotalUsage, Utils.HumanFy(total.Down + total.Up));

        // Speed chart: KB/s, labels every 15 min for last 60.
        var last = history.LastMinutes(60);
        // Dividing each minute's total by 60 gives its average per-second rate, which fits the
        // "/s" suffix added by FormatValue.
        _speedChart.Primary = last.Select(m => m.Down / 60.0).ToList();
        _speedChart.Secondary = last.Select(m => m.Up / 60.0).ToList();
        _speedChart.BottomLabels = last.Select((m, i) =>
        {
            // With 60 points, labels appear at indices 0, 15, 30, 45 and 59, and every other point
            // gets an empty string.
            if (i % 15 != 0 && i != 59) return "";
            // Minute counts whole minutes, so multiplying by 60 gives Unix seconds for the
            // conversion.
            var t = DateTimeOffset.FromUnixTimeSeconds(m.Minute * 60).ToLocalTime();
            return t.ToString("HH:mm");
        }).ToList();
        _speedChart.FormatValue = v => HumanKib(v) + "/s";
        _speedChart.Refresh();

        // Daily chart: KB total, last 30 days.
        var days = history.LastDays(30);
        // Daily bars plot the raw per-day totals without rate conversion, so FormatValue below
        // adds no "/s".
        _dayChart.Primary = days.Select(d => (double)d.Down).ToList();
        _dayChart.Secondary = days.Select(d => (double)d.Up).ToList();
        _dayChart.BottomLabels = days.Select((d, i) =>
            i % 5 == 4 || i == 0 ? d.Day.Substring(5).Replace('-', '/') : "").ToList();
        _dayChart.FormatValue = v => HumanKib(v);
        _dayChart.Refresh();
    }
}
