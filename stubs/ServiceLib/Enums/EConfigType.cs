// Stand-in for the outside library ServiceLib: its server protocol types.
namespace ServiceLib.Enums;

public enum EConfigType
{
    VMess = 1,
    Custom = 2,
    Shadowsocks = 3,
    SOCKS = 4,
    VLESS = 5,
    Trojan = 6,
    Hysteria2 = 7,
    WireGuard = 9,
    HTTP = 10,
}
