namespace Obvora.Core.Nodes;

/// <summary>
/// Pure data-plane server ranking policy.  Runtime identifiers stay opaque to
/// this policy, so it cannot read local proxy ports or engine state.
/// Servers that failed within the cooldown window are ranked last.
/// </summary>
public static class ServerSelectionPolicy
{
    public const long DefaultFailureCooldownMillis = 120_000;

    public sealed record FailureInfo(int FailureCount, long LastFailureAtMillis);

    public static string? NextAvailableServer(
        IReadOnlyList<string> candidates,
        ISet<string> tried,
        Func<string, int?> delayOf,
        Func<string, FailureInfo?> failureOf,
        long nowMillis,
        long cooldownMillis = DefaultFailureCooldownMillis)
    {
        return RankCandidates(candidates, tried, delayOf, failureOf, nowMillis, cooldownMillis)
            .FirstOrDefault();
    }

    public static List<string> RankCandidates(
        IReadOnlyList<string> candidates,
        ISet<string> tried,
        Func<string, int?> delayOf,
        Func<string, FailureInfo?> failureOf,
        long nowMillis,
        long cooldownMillis = DefaultFailureCooldownMillis)
    {
        return candidates
            .Select((id, index) => (Id: id, Index: index, Delay: delayOf(id), Failure: failureOf(id)))
            .Where(c => !tried.Contains(c.Id))
            .OrderBy(c => c.Failure is not null && nowMillis - c.Failure.LastFailureAtMillis < cooldownMillis)
            .ThenBy(c => c.Delay is > 0 ? 0 : c.Delay is null or 0 ? 1 : 2)
            .ThenBy(c => c.Delay is > 0 ? c.Delay.Value : int.MaxValue)
            .ThenBy(c => c.Failure?.FailureCount ?? 0)
            .ThenBy(c => c.Index)
            .Select(c => c.Id)
            .ToList();
    }
}
