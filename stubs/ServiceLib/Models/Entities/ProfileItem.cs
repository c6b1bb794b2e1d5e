// Stand-in for the outside library ServiceLib: its server entity.
using ServiceLib.Enums;
using SQLite;

namespace ServiceLib.Models.Entities;

/// <summary>One server, stored in the SQLite database.</summary>
[Serializable]
public class ProfileItem
{
    /// <summary>
    /// ServiceLib's ProfileItem has more members than this stub. For example, it also records which
    /// core to run.
    /// </summary>
    [PrimaryKey]
    public string IndexId { get; set; } = "";
    public EConfigType ConfigType { get; set; } = EConfigType.VMess;
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public string Id { get; set; } = "";
    public int AlterId { get; set; }
    public string Security { get; set; } = "";
    public string Network { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string RequestHost { get; set; } = "";
    public string Path { get; set; } = "";
    public string StreamSecurity { get; set; } = "";
    public string AllowInsecure { get; set; } = "";
    public string Subid { get; set; } = "";
    public bool IsSub { get; set; } = true;
    public string Flow { get; set; } = "";
    public string Sni { get; set; } = "";
    public string Alpn { get; set; } = "";
    public int Sort { get; set; }

    /// <summary>The server as the status bar shows it: remarks and host.</summary>
    public string GetSummary()
    {
        // Unlike this stub, which shows the full address and port, ServiceLib's summary masks the
        // middle of the address.
        var summary = $"[{ConfigType}] {Remarks}";
        return summary + (Address.Length > 0 ? $"({Address}:{Port})" : "");
    }

    public bool IsValid()
    {
        if (Address.Trim().Length == 0 || Port is <= 0 or > 65535)
        {
            return false;
        }
        return ConfigType switch
        {
            EConfigType.VMess or EConfigType.VLESS or EConfigType.Trojan or EConfigType.Shadowsocks or EConfigType.Hysteria2 or EConfigType.WireGuard => Id.Trim().Length > 0,
            _ => true,
        };
    }
}
