// Stand-in for the outside library ServiceLib: its proxy core config model.
using System.Text.Json.Serialization;

namespace ServiceLib.Models.CoreConfigs;

/// <summary>The proxy core's JSON config (V4 format); null members are left out when written.</summary>
public class V2rayConfig
{
    public Log4Ray log { get; set; } = new();
    public object? api { get; set; }
    public object? stats { get; set; }
    public object? policy { get; set; }
    public List<Inbounds4Ray> inbounds { get; set; } = [];
    public List<Outbounds4Ray> outbounds { get; set; } = [];
    public Routing4Ray routing { get; set; } = new();
}

public class Log4Ray
{
    public string loglevel { get; set; } = "warning";
    public string access { get; set; } = "none";
}

public class Inbounds4Ray
{
    public string tag { get; set; } = "";
    public int port { get; set; }
    public string listen { get; set; } = "127.0.0.1";
    public string protocol { get; set; } = "";
    public Sniffing4Ray? sniffing { get; set; }
    public object? settings { get; set; }
}

public class Sniffing4Ray
{
    public bool enabled { get; set; } = true;
    public List<string> destOverride { get; set; } = ["http", "tls"];
}

public class Outbounds4Ray
{
    public string tag { get; set; } = "";
    public string protocol { get; set; } = "";
    public Outboundsettings4Ray? settings { get; set; }
    public StreamSettings4Ray? streamSettings { get; set; }
}

public class Outboundsettings4Ray
{
    public List<VnextItem4Ray>? vnext { get; set; }
    public List<ServersItem4Ray>? servers { get; set; }
    public string? redirect { get; set; }
}

public class VnextItem4Ray
{
    public string address { get; set; } = "";
    public int port { get; set; }
    public List<UsersItem4Ray> users { get; set; } = [];
}

public class UsersItem4Ray
{
    public string id { get; set; } = "";
    public int? alterId { get; set; }
    public string? security { get; set; }
    public string? encryption { get; set; }
    public string? flow { get; set; }
}

public class ServersItem4Ray
{
    public string address { get; set; } = "";
    public int port { get; set; }
    public string? method { get; set; }
    public string? password { get; set; }
    public List<SocksUsersItem4Ray>? users { get; set; }
}

public class SocksUsersItem4Ray
{
    public string user { get; set; } = "";
    public string pass { get; set; } = "";
}

public class StreamSettings4Ray
{
    public string network { get; set; } = "tcp";
    public string? security { get; set; }
    public TlsSettings4Ray? tlsSettings { get; set; }
    public WsSettings4Ray? wsSettings { get; set; }
    public GrpcSettings4Ray? grpcSettings { get; set; }
}

public class TlsSettings4Ray
{
    public string? serverName { get; set; }
    public bool allowInsecure { get; set; }
    public List<string>? alpn { get; set; }
}

public class WsSettings4Ray
{
    public string path { get; set; } = "/";
    public Dictionary<string, string>? headers { get; set; }
}

public class GrpcSettings4Ray
{
    public string serviceName { get; set; } = "";
}

public class Routing4Ray
{
    public string domainStrategy { get; set; } = "AsIs";
    public List<RulesItem4Ray> rules { get; set; } = [];
    public List<BalancersItem4Ray>? balancers { get; set; }
}

public class BalancersItem4Ray
{
    public string tag { get; set; } = "";
}

public class RulesItem4Ray
{
    public string type { get; set; } = "field";
    public List<string>? inboundTag { get; set; }
    public string? outboundTag { get; set; }
    public string? balancerTag { get; set; }
    public List<string>? domain { get; set; }
    public List<string>? ip { get; set; }
    public string? network { get; set; }
    public List<string>? process { get; set; }
}
