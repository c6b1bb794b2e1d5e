using System.Text.Json;

namespace Obvora.Core.Config;

/// <summary>Documents the backend serves: the desktop release and its download mirrors.</summary>
public static class ConfigResponse
{
	/// <summary>camelCase names, read case-insensitively; numbers may come as strings.</summary>
	public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	public sealed class DesktopVersion
	{
		public string VersionName { get; set; } = "";
		public int VersionCode { get; set; }
		/// <summary>Below 0 means every install.</summary>
		public int RolloutPercent { get; set; } = -1;
		public int MinVersionCode { get; set; }
		public List<Mirror> Mirrors { get; set; } = [];
		/// <summary>Asset file name per runtime key such as "linux-x64".</summary>
		public Dictionary<string, string> Files { get; set; } = [];
		public Dictionary<string, string> Sha256 { get; set; } = [];
		public Dictionary<string, long> Size { get; set; } = [];
		public string Notes { get; set; } = "";
		public string NotesEnglish { get; set; } = "";
	}

	public sealed class Mirror
	{
		public string Base { get; set; } = "";
		public bool Cn { get; set; }
		public bool Abroad { get; set; }
	}
}
