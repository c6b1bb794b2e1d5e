using System.Text;
using Obvora.Core.Nodes;

namespace Obvora.Tests;

/// <summary>Share links for the tests.</summary>
internal static class Links
{
    public const string Uuid = "5783a3e7-e373-51cd-8642-c83782b807c5";

    public static string Vmess(string remarks, int port) =>
        "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $$"""{"v":"2","ps":"{{remarks}}","add":"127.0.0.1","port":"{{port}}","id":"{{Uuid}}","aid":"0","net":"tcp","type":"none","tls":""}"""));

    public static string Trojan(string remarks, int port) => $"trojan://secret@127.0.0.1:{port}?security=none#{Uri.EscapeDataString(remarks)}";

    /// <summary>
    /// The suffix is appended before escaping, so the decoded name ends with ProtectedRemarkSuffix.
    /// </summary>
    public static string ProtectedVless(string remarks, int port) =>
        $"vless://{Uuid}@127.0.0.1:{port}?encryption=none#{Uri.EscapeDataString(remarks + ProfileAccessPolicy.ProtectedRemarkSuffix)}";
}
