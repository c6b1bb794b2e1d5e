using System.Net.Http.Headers;

namespace Obvora.Core.Nodes;

/// <summary>
/// Three outcomes of a refresh: imported, empty or failed.
/// </summary>
public enum FreeNodeRefreshStatus { Imported, Empty, Failed }
