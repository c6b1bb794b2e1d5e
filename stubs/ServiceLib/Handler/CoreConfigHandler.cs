// Stand-in for the outside library ServiceLib: its proxy core config builder.
using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Enums;
using ServiceLib.Models.Configs;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler;

/// <summary>Builds the proxy core's config for a server: SOCKS and HTTP inbounds, the stats api, the server as outbound "proxy", and the selected routing.</summary>
public static class CoreConfigHandler
{
    public const string ApiTag = "api";

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Installed by the product at start: applies its own rules to every config before it is written.</summary>
    public static Action<V2rayConfig>? BeforeWrite { get; set; }

    /// <summary>The built-in routings; the selected one is Config.RoutingBasicItem.RoutingIndexId.</summary>
    public static readonly List<RoutingItem> RoutingItems =
    [
        new() { Id = "bypass-lan", Remarks = "Bypass LAN", RuleSet = """[{"type":"field","outboundTag":"direct","ip":["10.0.0.0/8","172.16.0.0/12","192.168.0.0/16","169.254.0.0/16","fc00::/7","fe80::/10"]}]""" },
        new() { Id = "global", Remarks = "Global", RuleSet = "[]" },
        new() { Id = "direct", Remarks = "Direct", RuleSet = """[{"type":"field","outboundTag":"direct","network":"tcp,udp"}]""" },
        new() { Id = "russia", Remarks = "Bypass LAN and Russian sites", RuleSet = """[{"type":"field","outboundTag":"direct","ip":["10.0.0.0/8","172.16.0.0/12","192.168.0.0/16"]},{"type":"field","outboundTag":"direct","domain":["domain:ru","domain:xn--p1ai","domain:su"]}]""" },
        new() { Id = "iran", Remarks = "Bypass LAN and Iranian sites", RuleSet = """[{"type":"field","outboundTag":"direct","ip":["10.0.0.0/8","172.16.0.0/12","192.168.0.0/16"]},{"type":"field","outboundTag":"direct","domain":["domain:ir"]}]""" },
    ];

    public static int ApiPort(Config config) => config.Inbound[0].LocalPort + 2;

    public static RoutingItem SelectedRouting(Config config) =>
        RoutingItems.FirstOrDefault(r => r.Id == config.RoutingBasicItem.RoutingIndexId) ?? RoutingItems[0];

    public static V2rayConfig GenerateClientConfig(ProfileItem profile, Config config)
    {
        var port = config.Inbound[0].LocalPort;
        var listen = config.Inbound[0].AllowLANConn ? "0.0.0.0" : "127.0.0.1";
        var v2ray = new V2rayConfig
        {
            api = new { tag = ApiTag, services = new[] { "StatsService" } },
            stats = new { },
            policy = new { system = new { statsOutboundUplink = true, statsOutboundDownlink = true } },
            inbounds =
            [
                new() { tag = "socks", port = port, listen = listen, protocol = "socks", sniffing = new(), settings = new { auth = "noauth", udp = true } },
                new() { tag = "http", port = port + 1, listen = listen, protocol = "http", sniffing = new() },
                new() { tag = ApiTag, port = ApiPort(config), protocol = "dokodemo-door", settings = new { address = "127.0.0.1" } },
            ],
            outbounds = [Outbound(profile), new() { tag = "direct", protocol = "freedom" }, new() { tag = "block", protocol = "blackhole" }],
        };
        v2ray.routing.rules.Add(new() { inboundTag = [ApiTag], outboundTag = ApiTag });
        v2ray.routing.rules.AddRange(JsonSerializer.Deserialize<List<RulesItem4Ray>>(SelectedRouting(config).RuleSet) ?? []);
        BeforeWrite?.Invoke(v2ray);
        return v2ray;
    }

    public static string ToJson(V2rayConfig config) => JsonSerializer.Serialize(config, WriteOptions);

    private static Outbounds4Ray Outbound(ProfileItem p)
    {
        var outbound = new Outbounds4Ray { tag = "proxy", protocol = p.ConfigType.ToString().ToLowerInvariant(), settings = new() };
        switch (p.ConfigType)
        {
            case EConfigType.VMess:
                outbound.settings.vnext = [new() { address = p.Address, port = p.Port, users = [new() { id = p.Id, alterId = p.AlterId, security = p.Security.Length > 0 ? p.Security : "auto" }] }];
                break;
            case EConfigType.VLESS:
                outbound.settings.vnext = [new() { address = p.Address, port = p.Port, users = [new() { id = p.Id, encryption = "none", flow = p.Flow.Length > 0 ? p.Flow : null }] }];
                break;
            case EConfigType.Trojan:
                outbound.settings.servers = [new() { address = p.Address, port = p.Port, password = p.Id }];
                break;
            case EConfigType.Shadowsocks:
                outbound.protocol = "shadowsocks";
                outbound.settings.servers = [new() { address = p.Address, port = p.Port, method = p.Security, password = p.Id }];
                break;
            default:
                outbound.settings.servers = [new() { address = p.Address, port = p.Port, users = p.Security.Length > 0 ? [new() { user = p.Security, pass = p.Id }] : null }];
                break;
        }
        outbound.streamSettings = new() { network = p.Network is "" or "raw" ? "tcp" : p.Network, security = p.StreamSecurity is "tls" ? "tls" : null };
        if (p.StreamSecurity == "tls")
        {
            outbound.streamSettings.tlsSettings = new() { serverName = p.Sni.Length > 0 ? p.Sni : null, allowInsecure = p.AllowInsecure is "1" or "true", alpn = p.Alpn.Length > 0 ? p.Alpn.Split(',').ToList() : null };
        }
        if (p.Network == "ws")
        {
            outbound.streamSettings.wsSettings = new() { path = p.Path.Length > 0 ? p.Path : "/", headers = p.RequestHost.Length > 0 ? new() { ["Host"] = p.RequestHost } : null };
        }
        else if (p.Network == "grpc")
        {
            outbound.streamSettings.grpcSettings = new() { serviceName = p.Path };
        }
        return outbound;
    }
}
