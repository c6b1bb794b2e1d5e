using System.Text.Json.Serialization;

namespace Obvora.Core.Security;

/// <summary>Pure day/week arithmetic for blocked-site counts.</summary>
public static class BlockStatsPolicy
{
    /// <summary>
    /// Thirty-five days covers the week now in progress plus the full completed week before it.
    /// </summary>
    public const int KeptDays = 35;

    public sealed class Stats
    {
        [JsonPropertyName("total")]
        public long Total { get; set; }

        [JsonPropertyName("days")]
        public Dictionary<string, long> Days { get; set; } = new();

        /// <summary>Last week-start (yyyy-MM-dd, Monday) reported. Empty on a fresh install.</summary>
        [JsonPropertyName("reported")]
        public string ReportedWeek { get; set; } = "";
    }

    public static string DayKey(DateTime localDay) => localDay.ToString("yyyy-MM-dd");

    /// <summary>The Monday that starts <paramref name="localDay"/>'s week.</summary>
    public static DateTime WeekStart(DateTime localDay)
    {
        // DayOfWeek is Sunday=0; Monday-start weeks need an offset of 0..6.
        var offset = ((int)localDay.DayOfWeek + 6) % 7;
        // For example, Sunday (0) gives offset 6, so it maps back to the Monday six days earlier.
        return localDay.Date.AddDays(-offset);
    }

    public static void Add(Stats stats, DateTime localNow, long hits)
    {
        // Zero or negative counts are ignored, so Total never decreases.
        if (hits <= 0)
        {
            return;
        }

        stats.Total += hits;
        var key = DayKey(localNow);
        stats.Days[key] = stats.Days.GetValueOrDefault(key) + hits;
        // Keys older than KeptDays before today are pruned here. Stats that are only read keep
        // their stale days.
        var oldest = DayKey(localNow.Date.AddDays(-KeptDays));
        foreach (var k in stats.Days.Keys.Where(k => string.CompareOrdinal(k, oldest) < 0).ToList())
        {
            stats.Days.Remove(k);
        }
    }

    public static long Between(Stats stats, DateTime firstDay, DateTime lastDay)
    {
        // Both ends are inclusive, so the span from Monday to Monday+6 covers seven days.
        return stats.Days
            .Where(d => string.CompareOrdinal(d.Key, DayKey(firstDay)) >= 0
                        && string.CompareOrdinal(d.Key, DayKey(lastDay)) <= 0)
            .Sum(d => d.Value);
    }

    public static long LastSevenDays(Stats stats, DateTime localNow)
        => Between(stats, localNow.Date.AddDays(-6), localNow.Date);

    /// <summary>
    /// The last completed week and its hits, if it has hits and was not reported yet.
    /// An empty <see cref="Stats.ReportedWeek"/> makes any completed week eligible.
    /// </summary>
    public static (string Week, long Hits)? PendingWeeklyReport(Stats stats, DateTime localNow)
    {
        // The Monday that starts the week before the current one. On Monday 2nd it points to the
        // previous Monday.
        var lastEnded = WeekStart(localNow).AddDays(-7);
        var weekKey = DayKey(lastEnded);
        // An empty ReportedWeek sorts before any date key, so every week counts as unreported.
        if (string.CompareOrdinal(stats.ReportedWeek, weekKey) >= 0)
        {
            return null;
        }

        var hits = Between(stats, lastEnded, lastEnded.AddDays(6));
        // A week with no hits is never offered and never marked as reported.
        return hits <= 0 ? null : (weekKey, hits);
    }
}
