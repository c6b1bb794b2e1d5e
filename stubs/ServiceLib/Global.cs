// Stand-in for the outside library ServiceLib: its global lists (supported protocols, languages) and defaults.
using ServiceLib.Enums;

namespace ServiceLib;

public static class Global
{
    public const string ConfigFileName = "guiNConfig.json";
    public const string CoreConfigFileName = "config.json";
    public const string SpeedPingTestUrl = "http://www.gstatic.com/generate_204";

    /// <summary>Protocols the proxy core runs; other parsed links are reported as unsupported.</summary>
    public static readonly List<EConfigType> XraySupportConfigType =
    [
        EConfigType.VMess, EConfigType.VLESS, EConfigType.Trojan, EConfigType.Shadowsocks, EConfigType.SOCKS, EConfigType.HTTP,
    ];

    public static readonly List<LanguageOption> LanguageOptions =
    [
        new("简体中文", "zh-Hans"), new("繁體中文", "zh-Hant"), new("English", "en"), new("فارسی", "fa"),
        new("Français", "fr"), new("Русский", "ru"), new("Magyar", "hu"), new("Bahasa Indonesia", "id"), new("Azərbaycanca", "az"),
    ];
}

public sealed record LanguageOption(string Display, string Value);
