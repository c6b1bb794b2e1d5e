using Obvora.Core.Storage;
using System.Text.Json;

namespace Obvora.Core.Security;

/// <summary>
/// Hit counts are coalesced because the sinkhole can be hit dozens of times per second; each block calls <see cref="RecordHit"/>, and everything else reads.
/// </summary>
public static class BlockStats
{
    private const string Key = "secure_browsing_stats";

    private static readonly object Gate = new();
    private static BlockStatsPolicy.Stats? _stats;
    private static long _pending;
    private static Timer? _flushTimer;

    public static event Action? Changed;

    public static BlockStatsPolicy.Stats Current
    {
        get { lock (Gate) { return Load(); } }
    }

    public static void RecordHit()
    {
        lock (Gate)
        {
            _pending++;
            // Only the first hit in a quiet period arms a one-shot timer, so hits are written at
            // most once every three seconds.
            _flushTimer ??= new Timer(_ => Flush(), null, TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
        }
    }

    public static void Flush()
    {
        lock (Gate)
        {
            // The timer is cleared first so the next hit arms a fresh one.
            _flushTimer?.Dispose();
            _flushTimer = null;
            if (_pending == 0)
            {
                return;
            }

            // The hits go into a copy that then replaces the cache, so a reader still enumerating
            // the instance Current gave it never sees it change.
            var stats = Load();
            stats = new BlockStatsPolicy.Stats { Total = stats.Total, Days = new(stats.Days), ReportedWeek = stats.ReportedWeek };
            BlockStatsPolicy.Add(stats, DateTime.Now, _pending);
            _pending = 0;
            _stats = stats;
            Save(stats);
        }

        // Raised outside the lock so subscribers can read Current without deadlocking.
        Changed?.Invoke();
    }

    /// <summary>Never regresses; call only once the user has seen the card.</summary>
    public static void AcknowledgeWeeklyReport(string week)
    {
        lock (Gate)
        {
            var stats = Load();
            // Comparing the ordinal week keys stops an older card from moving ReportedWeek
            // backwards.
            if (string.CompareOrdinal(stats.ReportedWeek, week) >= 0)
            {
                return;
            }

            stats.ReportedWeek = week;
            Save(stats);
        }

        Changed?.Invoke();
    }

    private static BlockStatsPolicy.Stats Load()
    {
        // After the first read the cached instance is the source of truth (Flush replaces it), and
        // Save only writes it back.
        if (_stats is not null)
        {
            return _stats;
        }

        try
        {
            var json = CoreStore.Instance.Get(Key);
            // A stored JSON null deserializes to null and is replaced with empty stats.
            _stats = json is not null ? JsonSerializer.Deserialize<BlockStatsPolicy.Stats>(json) ?? new BlockStatsPolicy.Stats() : new BlockStatsPolicy.Stats();
        }
        catch
        {

            // A corrupt value loses the count, never the app.
            _stats = new BlockStatsPolicy.Stats();
        }

        return _stats;
    }

    private static void Save(BlockStatsPolicy.Stats stats) => CoreStore.Instance.Set(Key, JsonSerializer.Serialize(stats));
}
