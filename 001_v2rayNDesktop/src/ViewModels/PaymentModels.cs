/*
 * Holds display data for a payment screen: subscription plans, payment channels and purchased code
 * rows. PlanOption builds its price, pay, title and note text from its init-only values.
 */
using System.Globalization;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.ViewModels;

public sealed class PlanOption
{
    public required string ProductId { get; init; }
    public required string Title { get; init; }
    public required string Days { get; init; }
    public required string PriceCny { get; init; }
    public int DayCount { get; init; }
    public bool IsBest { get; init; }

    public string BadgeText => SR.BestDeal;

    public string PriceText => "¥" + PriceCny;

    public string PayText => string.Format(SR.PayNow, PriceCny);

    /// <summary>
    /// Three known product ids get fixed long titles; any other id falls back to "Title · Days".
    /// </summary>
    public string LongTitle => ProductId switch
    {
        "sub_yearly" => SR.PlanYearlyLong,
        "sub_quarterly" => SR.PlanQuarterlyLong,
        "sub_monthly" => SR.PlanMonthlyLong,
        _ => Title + " · " + Days
    };

    public string Note
    {
        get
        {
            // Rounds days to whole 30-day months, at least one; for example, 365 days gives 12.
            var months = Math.Max(1, (int)Math.Round(DayCount / 30.0));
            if (months <= 1)
            {
                return SR.PlanMonthlyNote;
            }

            // Parses with the invariant culture so a dot decimal reads the same under any UI
            // culture; an unparseable price yields an empty note.
            if (!decimal.TryParse(PriceCny, NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
            {
                return "";
            }

            // For example, price 120 over 3 months gives "40.00".
            return string.Format(SR.PerMonthApprox, (price / months).ToString("0.00", CultureInfo.InvariantCulture));
        }
    }
}

public sealed class ChannelOption
{
    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Returning Name lets controls that show the object as text display the channel name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class PurchasedCodeRow
{
    public required string Code { get; init; }
    public required string Detail { get; init; }
}
