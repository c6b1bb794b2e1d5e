using Obvora.Core.Nodes;

namespace Obvora.Core.Config;

public sealed record RemoteConfigImport(string Content, int DiscardedLineCount);

/// <summary>What fetched config content must look like before it is cached or imported.</summary>
public static class RemoteConfigContentPolicy
{
	private static readonly string[] ShareSchemes =
		["vmess://", "vless://", "trojan://", "ss://", "socks://", "http://", "hysteria2://", "hy2://", "wireguard://"];

	/// <summary>
	/// A body is usable when it is non-blank; a managed server list is the
	/// encrypted base64 form, so an error page served in its place is refused.
	/// </summary>
	public static bool IsValid(string path, string body)
	{
		if (string.IsNullOrWhiteSpace(body))
			return false;
		if (!path.StartsWith("ecfg6", StringComparison.Ordinal))
			return true;
		var clean = new string(body.Where(c => !char.IsWhiteSpace(c)).ToArray());
		return Convert.TryFromBase64String(clean, new byte[clean.Length], out _);
	}

	/// <summary>Keeps the share-link lines, trimmed and joined by "\n"; other non-blank lines are discarded and counted.</summary>
	public static RemoteConfigImport SanitizeForImport(string path, string content)
	{
		var kept = new List<string>();
		var discarded = 0;
		foreach (var raw in (content ?? "").Split('\n'))
		{
			var line = raw.Trim().TrimStart('\uFEFF');
			if (line.Length == 0)
				continue;
			if (IsShareLink(line))
				kept.Add(line);
			else
				discarded++;
		}
		return new RemoteConfigImport(string.Join("\n", kept), discarded);
	}

	/// <summary>A share link whose remarks carry the member-only marker.</summary>
	public static bool IsProtectedConfigUri(string line)
	{
		if (!IsShareLink(line))
			return false;
		var profile = ServiceLib.Handler.Fmt.FmtHandler.ResolveConfig(line, out _);
		return ProfileAccessPolicy.HasProtectedMarker(profile?.Remarks);
	}

	private static bool IsShareLink(string line) =>
		ShareSchemes.Any(s => line.StartsWith(s, StringComparison.OrdinalIgnoreCase)) && !line.Any(char.IsWhiteSpace);
}
