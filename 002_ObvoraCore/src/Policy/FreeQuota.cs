namespace Obvora.Core.Policy;

using ServiceLib.Manager;

using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;

/// <summary>
/// Which entries a FREE user cannot reach: measured entries ordered
/// fastest-first, the fastest <c>skipFastest</c> are locked, then
/// <c>limit</c> entries stay open and the rest are locked.
/// Premium gets nothing from this.
/// </summary>
public static class FreeQuota
{
    /// <summary>
    /// Guards only the swap in RecomputeAsync; readers see whichever set reference was last
    /// assigned.
    /// </summary>
    private static readonly Lock _lock = new();
    private static HashSet<string> _fastest = [];
    private static HashSet<string> _beyond = [];

    /// <summary>Fires from <see cref="RecomputeAsync"/> when the locked sets actually moved.</summary>
    public static event Action? Changed;

    /// <summary>Whether the entry is outside a free user's policy window.</summary>
    public static bool IsLocked(string? indexId)
    {
        // Null ids are never locked.
        return indexId != null && (_fastest.Contains(indexId) || _beyond.Contains(indexId));
    }

    /// <summary>Whether this entry sits among the fastest but is skipped by policy.</summary>
    public static bool IsKeptFastest(string? indexId)
    {
        return indexId != null && _fastest.Contains(indexId);
    }

    public static int LockedCount
    {
        get
        {
            return _fastest.Count + _beyond.Count;
        }
    }

    /// <summary>
    /// Union of both groups returned by <see cref="Locked"/>.
    /// </summary>
    public static HashSet<string> LockedIds(
        IReadOnlyList<(string IndexId, int Delay)> free,
        int limit,
        int skipFastest)
    {
        var (fastest, beyond) = Locked(free, limit, skipFastest);
        HashSet<string> locked = [];
        foreach (var id in fastest)
        {
            locked.Add(id);
        }

        foreach (var id in beyond)
        {
            locked.Add(id);
        }

        return locked;
    }

    /// <summary>
    /// Measured entries ordered fastest-first: the fastest <paramref name="skipFastest"/>
    /// form the first group; when <paramref name="limit"/> is above 0, everything after
    /// the next <paramref name="limit"/> entries forms the second group. Unmeasured
    /// entries are never locked; both limits ≤ 0 → nothing locked.
    /// </summary>
    public static (HashSet<string> Fastest, HashSet<string> Beyond) Locked(
        IReadOnlyList<(string IndexId, int Delay)> free,
        int limit,
        int skipFastest)
    {
        // With skipFastest 0 and limit 0 there is nothing to lock, so the sort is skipped.
        if (limit <= 0 && skipFastest <= 0)
        {
            return ([], []);
        }

        // Delay 0 or below means unmeasured; those entries never enter the ranking and stay open.
        var measured = free.Where(p => p.Delay > 0).OrderBy(p => p.Delay).Select(p => p.IndexId).ToList();
        // Example: 10 measured, skipFastest 2, limit 3 gives the fastest 2 in the first group, the
        // next 3 open and the last 5 in the second group. With limit 0 the tail stays open.
        var beyond = limit > 0
            ? measured.Skip(skipFastest + limit).ToHashSet()
            : (HashSet<string>)[];
        return (measured.Take(skipFastest).ToHashSet(), beyond);
    }

    /// <summary>
    /// Recomputes the locked sets from the current policy, profiles and measurements
    /// and fires <see cref="Changed"/> when they moved. Entitled users get empty sets.
    /// </summary>
    public static async Task RecomputeAsync()
    {
        HashSet<string> fastest = [];
        HashSet<string> beyond = [];
        var policy = FreeUserPolicyService.Instance.Current;
        // If the policy limits nothing, or the user is entitled, empty sets are published so
        // earlier locks get cleared.
        if (policy.FreeServerLimit > 0 || policy.FreeSkipFastest > 0)
        {
            if (!EntitlementStore.IsEntitled())
            {
                var profiles = await AppManager.Instance.ProfileItems(
                    "30e3cf73579bd567ce998616eb165388") ?? [];
                // Only entries with IsSub set, no protected marker and a non-null id are
                // considered; the rest are never locked.
                var free = profiles.Where(p => p.IsSub
                                               && !ProfileAccessPolicy.HasProtectedMarker(p.Remarks)
                                               && p.IndexId != null).ToList();
                var exs = await ProfileExManager.Instance.GetProfileExs();
                // Duplicate extension rows per id keep only the first delay; ids with no row get 0
                // and so count as unmeasured.
                var delays = exs.GroupBy(e => e.IndexId).ToDictionary(g => g.Key, g => g.First().Delay);
                var (newFastest, newBeyond) = Locked(
                    free.Select(p => (p.IndexId!, delays.GetValueOrDefault(p.IndexId!))).ToList(),
                    policy.FreeServerLimit,
                    policy.FreeSkipFastest);
                fastest = newFastest;
                beyond = newBeyond;
            }
        }

        bool changed;
        lock (_lock)
        {
            // Compared by contents, not by reference, so a recompute giving the same result fires
            // no Changed event.
            changed = !_fastest.SetEquals(fastest) || !_beyond.SetEquals(beyond);
            _fastest = fastest;
            _beyond = beyond;
        }

        if (changed)
        {
            // Invoked outside the lock so handlers can call back into this class without holding
            // it.
            Changed?.Invoke();
        }
    }
}
