namespace Obvora.Core.Payment;

/// <summary>Pay hosts as the Worker lists them, reduced to usable bases.</summary>
public static class PayGatewaySelection
{
    /// <summary>Trimmed https bases without a trailing slash, each once, in the given order.</summary>
    public static List<string> Normalize(IEnumerable<string> bases)
    {
        return bases
            .Select(b => b.Trim().TrimEnd('/'))
            .Where(b => b.StartsWith("https://", StringComparison.Ordinal) && Uri.TryCreate(b, UriKind.Absolute, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
