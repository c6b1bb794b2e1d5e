using System.Text.Json.Serialization;

namespace Obvora.Core.Routing;

/// <summary>
/// One app in the TUN split list.
/// </summary>
public sealed class AppSplitEntry
{
    /// <remarks>Remembered in the TUN split list so an absent app can be greyed out rather than silently dropped.</remarks>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Name is stored next to the path so an app that is absent can still be shown.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";
}
