namespace Obvora.Core.Config;

/// <summary>Region-based choice and order of the config sources.</summary>
public static class ConfigSourceOrderPolicy
{
	/// <summary>Gitee sources serve a Chinese UI only; every other source serves all.</summary>
	public static List<SmartConfigFetcher.SourceConfig> Eligible(
		IEnumerable<SmartConfigFetcher.SourceConfig> sources, bool isChinese, Func<SmartConfigFetcher.SourceConfig, bool> isGitee)
	{
		return sources.Where(s => isChinese || !isGitee(s)).ToList();
	}

	/// <summary>Healthiest first; on equal health a Chinese UI tries Gitee first; otherwise the configured order.</summary>
	public static List<SmartConfigFetcher.SourceConfig> Order(
		IEnumerable<SmartConfigFetcher.SourceConfig> sources, bool isChinese, Func<SmartConfigFetcher.SourceConfig, bool> isGitee)
	{
		return sources
			.OrderByDescending(s => s.HealthScore)
			.ThenBy(s => isChinese && isGitee(s) ? 0 : 1)
			.ToList();
	}
}
