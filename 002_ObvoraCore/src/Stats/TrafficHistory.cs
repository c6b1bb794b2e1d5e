/*
 * Keeps rolling upload and download byte totals per minute and per local day, fed by dispatcher
 * statistics events and read by the UI methods. Start loads the saved file, subscribes Sample to
 * the statistics stream, starts a one-minute save timer and saves again on app exit. Sample and
 * every reader share one lock over both maps and the last-sample fields, and each write trims both
 * maps to their windows. Save writes only when a sample has arrived since the last write, and Load
 * reads back the same array-per-row JSON shape.
 */
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Models.Dto;
using System.Text.Json;

namespace Obvora.Core.Stats;

/// <summary>
/// Byte totals per wall-clock minute and per local day, saved to the config folder and
/// trimmed to a fixed window.
/// </summary>
/// <remarks>Singleton.</remarks>
public sealed class TrafficHistory
{
    private static readonly Lazy<TrafficHistory> _instance = new(() => new TrafficHistory());

    public static TrafficHistory Instance => _instance.Value;

    /// <summary>
    /// Two days of minute buckets, 2880 entries at most.
    /// </summary>
    private const int MinutesKept = 2 * 24 * 60;
    private const int DaysKept = 90;
    private const string FileName = "traffic-history.json";

    private readonly Lock _lock = new();
    /// <summary>
    /// Keys are whole minutes since the Unix epoch, so every sample in the same wall-clock minute
    /// lands in one bucket.
    /// </summary>
    private readonly SortedDictionary<long, (long Up, long Down)> _minutes = [];
    /// <summary>
    /// Keys are local dates as yyyy-MM-dd, whose ordinal order matches date order, which Trim
    /// relies on.
    /// </summary>
    private readonly SortedDictionary<string, (long Up, long Down)> _days = [];
    private long _lastUp;
    private long _lastDown;
    private DateTimeOffset _lastSample = DateTimeOffset.MinValue;
    private Timer? _saver;
    private bool _dirty;

    private static string Path() => Utils.GetConfigPath(FileName);

    public void Start()
    {
        Load();
        AppEvents.DispatcherStatisticsRequested.AsObservable().Subscribe(new Observer<ServerSpeedItem>(Sample));
        _saver ??= new Timer(_ => Save(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

        // Cancelling the app can kill the process before the next periodic write.
        AppEvents.AppExitRequested.AsObservable().Subscribe(new Observer<ReactiveUI.Primitives.RxVoid>(_ => Save()));
    }

    private void Sample(ServerSpeedItem item)
    {
        var now = DateTimeOffset.Now;
        // Negative readings are clamped to zero so they cannot shrink the stored totals.
        var up = Math.Max(0, item.ProxyUp);
        var down = Math.Max(0, item.ProxyDown);

        using (_lock.EnterScope())
        {
            _lastUp = up;
            _lastDown = down;
            _lastSample = now;

            var minute = now.ToUnixTimeSeconds() / 60;
            var current = _minutes.GetValueOrDefault(minute);
            // checked makes a sum past long.MaxValue throw OverflowException instead of wrapping
            // to a negative total.
            _minutes[minute] = checked((current.Up + up, current.Down + down));

            var day = now.ToString("yyyy-MM-dd");
            var today = _days.GetValueOrDefault(day);
            _days[day] = checked((today.Up + up, today.Down + down));

            Trim();
            _dirty = true;
        }

        // Raised after the lock is released, so a handler that calls CurrentSpeed or LiveSpeed
        // does not run inside this lock.
        Sampled?.Invoke(up, down);
    }

    /// <summary>Most recent sample rate, for the tray icon and the popup header.</summary>
    public event Action<long, long>? Sampled;

    public (long Up, long Down) CurrentSpeed
    {
        get { using (_lock.EnterScope()) { return (_lastUp, _lastDown); } }
    }

    /// <summary>Nonzero only while samples are actually arriving, so the header stops showing the last idle value.</summary>
    public (long Up, long Down) LiveSpeed()
    {
        using (_lock.EnterScope())
        {
            // A sample older than three seconds counts as stale, and the speed reads as (0, 0).
            return DateTimeOffset.Now - _lastSample < TimeSpan.FromSeconds(3)
                ? (_lastUp, _lastDown)
                : (0, 0);
        }
    }

    /// <summary>The last <paramref name="count"/> complete minutes, missing minutes as zero. Oldest first.</summary>
    public List<TrafficMinute> LastMinutes(int count)
    {
        using (_lock.EnterScope())
        {
            // The current minute is still filling, so the series ends one minute earlier: at
            // minute 1000 with count 3 it returns minutes 997, 998 and 999.
            var end = DateTimeOffset.Now.ToUnixTimeSeconds() / 60 - 1;
            return Enumerable.Range(0, count)
                .Select(i => end - count + 1 + i)
                .Select(m =>
                {
                    var pair = _minutes.GetValueOrDefault(m);
                    return new TrafficMinute(m, pair.Up, pair.Down);
                })
                .ToList();
        }
    }

    public List<TrafficDay> LastDays(int count)
    {
        using (_lock.EnterScope())
        {
            var today = DateTimeOffset.Now.Date;
            // With count 3 the offsets are -2, -1 and 0, giving the day before yesterday,
            // yesterday and today, oldest first; days with no entry come back as zero.
            return Enumerable.Range(0, count)
                .Select(i => today.AddDays(i - count + 1).ToString("yyyy-MM-dd"))
                .Select(d =>
                {
                    var pair = _days.GetValueOrDefault(d);
                    return new TrafficDay(d, pair.Up, pair.Down);
                })
                .ToList();
        }
    }

    public (long Up, long Down) Today()
    {
        using (_lock.EnterScope()) { return _days.GetValueOrDefault(DateTimeOffset.Now.ToString("yyyy-MM-dd")); }
    }

    public (long Up, long Down) Total()
    {
        // Sums only the days still inside the 90-day window, since older days have been trimmed.
        using (_lock.EnterScope()) { return (_days.Values.Sum(v => v.Up), _days.Values.Sum(v => v.Down)); }
    }

    private void Trim()
    {
        // Keys are collected with ToList before removal, because a SortedDictionary cannot be
        // changed while it is being enumerated.
        var oldestMinute = DateTimeOffset.Now.ToUnixTimeSeconds() / 60 - MinutesKept;
        foreach (var key in _minutes.Keys.Where(k => k < oldestMinute).ToList())
        {
            _minutes.Remove(key);
        }

        var oldestDay = DateTimeOffset.Now.Date.AddDays(-DaysKept).ToString("yyyy-MM-dd");
        // Ordinal string comparison works as a date comparison because both sides use the
        // yyyy-MM-dd format.
        foreach (var key in _days.Keys.Where(k => string.CompareOrdinal(k, oldestDay) < 0).ToList())
        {
            _days.Remove(key);
        }
    }

    // ---- persistence -----------------------------------------------------

    private sealed class Persisted
    {
        public List<long[]> Minutes { get; set; } = [];

        public List<object[]> Days { get; set; } = [];
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(Path()))
            {
                return;
            }

            // Any parse or type error is logged by the catch below, and rows read before the
            // failing one stay loaded.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path()));
            using (_lock.EnterScope())
            {
                if (doc.RootElement.TryGetProperty("minutes", out var minutes))
                {
                    foreach (var row in minutes.EnumerateArray())
                    {
                        // Rows that are not exactly [minute, up, down] are skipped rather than
                        // failing the whole load.
                        if (row.GetArrayLength() == 3)
                        {
                            _minutes[row[0].GetInt64()] = (row[1].GetInt64(), row[2].GetInt64());
                        }
                    }
                }

                if (doc.RootElement.TryGetProperty("days", out var days))
                {
                    foreach (var row in days.EnumerateArray())
                    {
                        if (row.GetArrayLength() == 3 && row[0].ValueKind == JsonValueKind.String)
                        {
                            _days[row[0].GetString()!] = (row[1].GetInt64(), row[2].GetInt64());
                        }
                    }
                }

                // Drops saved buckets that have aged out while the app was not running.
                Trim();
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Obvora.TrafficHistory.load", ex);
        }
    }

    public void Save()
    {
        try
        {
            string json;
            using (_lock.EnterScope())
            {
                if (!_dirty)
                {
                    return;
                }

                _dirty = false;
                // The JSON is built inside the lock, but the file is written outside it, so
                // samples are not held up by disk I/O.
                json = JsonSerializer.Serialize(new
                {
                    minutes = _minutes.Select(m => new[] { m.Key, m.Value.Up, m.Value.Down }),
                    days = _days.Select(d => new object[] { d.Key, d.Value.Up, d.Value.Down }),
                });
            }

            // Write-then-rename: a crash mid-write must not leave a truncated history that
            // Load would then discard wholesale rather than just lose one sample.
            var tmp = Path() + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, Path(), overwrite: true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Obvora.TrafficHistory.save", ex);
        }
    }

    /// <summary>
    /// Forwards only OnNext; errors and completion from the event stream are ignored.
    /// </summary>
    private sealed class Observer<T>(Action<T> onNext) : IObserver<T>
    {
        public void OnNext(T value) => onNext(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
