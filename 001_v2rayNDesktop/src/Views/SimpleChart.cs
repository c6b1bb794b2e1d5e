/*
 * Draws a small chart by hand on each render. It works out the plot area from the control's bounds
 * and rounds the larger peak of both series up to a clean Y maximum. It then draws five grid lines
 * with scale labels, then either dual bars per slot or two area-filled lines, and last the bottom
 * labels. The properties raise no change notice, so after new data is assigned a caller must call
 * Refresh to redraw. In line mode both series go through DrawSeries with the same X and Y mapping
 * functions, so their points line up.
 */
namespace v2rayN.Desktop.Views;

/// <summary>
/// Lightweight dashboard chart: one or two line series or per-slot dual bars, with
/// a Y-axis scale on the left and one label slot per point along the bottom.
/// </summary>
public sealed class SimpleChart : Avalonia.Controls.Control
{
    public IReadOnlyList<double> Primary { get; set; } = Array.Empty<double>();
    public IReadOnlyList<double> Secondary { get; set; } = Array.Empty<double>();
    public IReadOnlyList<string> BottomLabels { get; set; } = Array.Empty<string>();
    public Func<double, string> FormatValue { get; set; } = v => v.ToString("0");

    public Avalonia.Media.Color PrimaryColor { get; set; } = Avalonia.Media.Color.Parse("#6C63E6");
    public Avalonia.Media.Color SecondaryColor { get; set; } = Avalonia.Media.Color.Parse("#22C55E");
    public Avalonia.Media.Color TextColor { get; set; } = Avalonia.Media.Color.Parse("#8A8FA3");

    /// <summary>True → per-slot dual bars; false → line series.</summary>
    public bool Bars { get; set; }

    /// <summary>
    /// Schedules a new Render pass, because setting the data or colour properties does not redraw
    /// the chart by itself.
    /// </summary>
    public void Refresh() => InvalidateVisual();

    public override void Render(Avalonia.Media.DrawingContext context)
    {
        base.Render(context);
        var width = Bounds.Width;
        var height = Bounds.Height;
        // The paddings alone take 68 px across and 36 px down, so below 40 px nothing is drawn,
        // not even the grid.
        if (width < 40 || height < 40)
        {
            return;
        }

        const double leftPad = 56;
        const double bottomPad = 26;
        const double rightPad = 12;
        const double topPad = 10;
        var plotW = width - leftPad - rightPad;
        var plotH = height - topPad - bottomPad;

        var count = Math.Max(Primary.Count, Secondary.Count);
        // DefaultIfEmpty(0) stops Max from throwing on an empty list. If every value is zero or
        // below, max becomes 1, so Y never divides by zero.
        var max = Math.Max(Primary.DefaultIfEmpty(0).Max(), Secondary.DefaultIfEmpty(0).Max());
        if (max <= 0)
        {
            max = 1;
        }

        // For example, a peak of 37 becomes an axis top of 50.
        max = NiceCeiling(max);

        var gridPen = new Avalonia.Media.Pen(
            new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(34, TextColor.R, TextColor.G, TextColor.B)), 1);
        var textBrush = new Avalonia.Media.SolidColorBrush(TextColor);
        var typeface = new Avalonia.Media.Typeface("Inter, Segoe UI, PingFang SC, Microsoft YaHei, sans-serif");

        // Horizontal grid + Y-axis scale labels (5 ticks: 0 .. max).
        for (var i = 0; i <= 4; i++)
        {
            // i = 0 is the baseline at the bottom of the plot, and i = 4 is its top edge.
            var y = topPad + plotH - plotH * i / 4;
            context.DrawLine(gridPen, new Avalonia.Point(leftPad, y), new Avalonia.Point(leftPad + plotW, y));
            var label = FormatValue(max * i / 4);
            var text = new Avalonia.Media.FormattedText(
                label, System.Globalization.CultureInfo.InvariantCulture,
                Avalonia.Media.FlowDirection.LeftToRight, typeface, 10, textBrush);
            // Each label is right-aligned 6 px left of the plot and centred on its grid line.
            context.DrawText(text, new Avalonia.Point(leftPad - 6 - text.Width, y - text.Height / 2));
        }

        // With no data only the grid and scale show, and the bottom labels are skipped too.
        if (count == 0)
        {
            return;
        }

        var step = count > 1 ? plotW / (count - 1) : plotW;
        // A single point sits in the horizontal middle of the plot, not at its left edge.
        double X(int i) => leftPad + (count > 1 ? i * step : plotW / 2);
        // Values above max are clamped to the top edge, and 0 maps onto the baseline.
        double Y(double v) => topPad + plotH - plotH * Math.Min(v, max) / max;

        if (Bars)
        {
            // Each bar fills 60% of its slot, with a 2 px minimum. For example, plotW 600 and
            // count 10 give 60 px slots and 36 px bars.
            var slot = Math.Max(2, plotW / count * 0.6);
            for (var i = 0; i < Primary.Count; i++)
            {
                // Bars sit at slot centres ((i + 0.5) / count), not at the X points used by line
                // mode.
                var left = leftPad + plotW * (i + 0.5) / count - slot / 2;
                var yp = Y(Primary[i]);
                context.FillRectangle(
                    new Avalonia.Media.SolidColorBrush(PrimaryColor),
                    new Avalonia.Rect(left, yp, slot, topPad + plotH - yp), 2);
                // The secondary bar shares the primary bar's position and is drawn over it. Only
                // positive values are drawn, and only where a primary entry exists.
                if (i < Secondary.Count && Secondary[i] > 0)
                {
                    var ys = Y(Secondary[i]);
                    context.FillRectangle(
                        new Avalonia.Media.SolidColorBrush(SecondaryColor),
                        new Avalonia.Rect(left, ys, slot, topPad + plotH - ys), 2);
                }
            }
        }
        else
        {
            // Secondary is drawn first so the primary line and fill lie on top.
            DrawSeries(context, Secondary, SecondaryColor, X, Y, topPad + plotH);
            DrawSeries(context, Primary, PrimaryColor, X, Y, topPad + plotH);
        }

        // X-axis labels (one per slot).
        for (var i = 0; i < BottomLabels.Count; i++)
        {
            // An empty label keeps its slot but draws nothing, so callers can thin out labels.
            if (BottomLabels[i].Length == 0)
            {
                continue;
            }

            var text = new Avalonia.Media.FormattedText(
                BottomLabels[i], System.Globalization.CultureInfo.InvariantCulture,
                Avalonia.Media.FlowDirection.LeftToRight, typeface, 10, textBrush);
            // This uses BottomLabels.Count rather than the data count, so labels line up with the
            // points or bars only when the two counts are equal.
            var centerX = Bars
                ? leftPad + plotW * (i + 0.5) / BottomLabels.Count
                : leftPad + (BottomLabels.Count > 1 ? plotW * i / (BottomLabels.Count - 1) : plotW / 2);
            // The text is clamped to stay between the left padding and the right edge, 8 px below
            // the plot.
            context.DrawText(text, new Avalonia.Point(
                Math.Max(leftPad, Math.Min(centerX - text.Width / 2, width - rightPad - text.Width)),
                topPad + plotH + 8));
        }
    }

    private static void DrawSeries(
        Avalonia.Media.DrawingContext context,
        IReadOnlyList<double> values,
        Avalonia.Media.Color color,
        Func<int, double> x,
        Func<double, double> y,
        double baseline)
    {
        // With fewer than two points no line can form, so nothing is drawn for that series.
        if (values.Count < 2)
        {
            return;
        }

        var line = new Avalonia.Media.StreamGeometry();
        var fill = new Avalonia.Media.StreamGeometry();
        using (var lc = line.Open())
        using (var fc = fill.Open())
        {
            lc.BeginFigure(new Avalonia.Point(x(0), y(values[0])), false);
            // The fill figure rises from the baseline to the first point, follows the series, then
            // drops back to the baseline and closes, which shades the area under the line.
            fc.BeginFigure(new Avalonia.Point(x(0), baseline), true);
            fc.LineTo(new Avalonia.Point(x(0), y(values[0])), true);
            for (var i = 1; i < values.Count; i++)
            {
                lc.LineTo(new Avalonia.Point(x(i), y(values[i])), true);
                fc.LineTo(new Avalonia.Point(x(i), y(values[i])), true);
            }

            fc.LineTo(new Avalonia.Point(x(values.Count - 1), baseline), true);
            fc.EndFigure(true);
            lc.EndFigure(false);
        }

        // The fill is the series colour at alpha 48, drawn under a 2 px stroke with round joins.
        context.DrawGeometry(
            new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(48, color.R, color.G, color.B)), null, fill);
        context.DrawGeometry(
            null,
            new Avalonia.Media.Pen(new Avalonia.Media.SolidColorBrush(color), 2,
                null, Avalonia.Media.PenLineCap.Flat, Avalonia.Media.PenLineJoin.Round),
            line);
    }

    /// <summary>Rounds the maximum up to a 1/2/5×10^n value so the Y axis reads cleanly.</summary>
    private static double NiceCeiling(double v)
    {
        // exp is the largest power of ten not above v, so f falls in [1, 10). For example, 37
        // gives f 3.7, which becomes 5 × 10 = 50, and 0.3 gives f 3, which becomes 0.5.
        var exp = Math.Pow(10, Math.Floor(Math.Log10(v)));
        var f = v / exp;
        return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * exp;
    }
}
