namespace Obvora.Core.Config;

/// <summary>Names of the managed server lists on the config sources.</summary>
public static class ManagedConfigFiles
{
	/// <summary>Languages that have their own list; any other language reads the English one.</summary>
	private static readonly string[] Languages = ["zh", "en", "es", "de", "fr", "ja", "pt", "ru"];

	/// <summary>"zh-Hant" gives "zh", "pt-BR" gives "pt"; unknown or empty gives "en".</summary>
	public static string NormalizeLanguage(string? language)
	{
		var tag = (language ?? "").Trim();
		var primary = tag.Split('-', '_')[0].ToLowerInvariant();
		return Languages.Contains(primary) ? primary : "en";
	}

	/// <summary>The list for a language; a deep link reads the one language-independent list.</summary>
	public static string ForLanguage(string language, bool deepLink)
	{
		return deepLink ? "ecfg6" : "ecfg6_" + NormalizeLanguage(language);
	}

	/// <summary>Premium servers come with the entitlement answer for every language that has a managed list.</summary>
	public static bool UsesPremiumNodeApi(string language)
	{
		return Languages.Contains(NormalizeLanguage(language));
	}
}
