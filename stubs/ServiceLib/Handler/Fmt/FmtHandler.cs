// Stand-in for the outside library ServiceLib: its share link parser.
using System.Text;
using System.Text.Json;
using System.Web;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler.Fmt;

/// <summary>Reads share links (vmess, vless, trojan, ss, socks, http, hysteria2, wireguard) into servers.</summary>
public static class FmtHandler
{
    public static ProfileItem? ResolveConfig(string config, out string msg)
    {
        msg = "";
        try
        {
            var str = config.Trim();
            var scheme = str.IndexOf("://", StringComparison.Ordinal) is var i and > 0 ? str[..i].ToLowerInvariant() : "";
            var profile = scheme switch
            {
                "vmess" => ResolveVmess(str),
                "vless" => ResolveUri(str, EConfigType.VLESS),
                "trojan" => ResolveUri(str, EConfigType.Trojan),
                "ss" => ResolveShadowsocks(str),
                "socks" => ResolveUserPass(str, EConfigType.SOCKS),
                "http" => ResolveUserPass(str, EConfigType.HTTP),
                "hysteria2" or "hy2" => ResolveUri(str, EConfigType.Hysteria2),
                "wireguard" => ResolveUri(str, EConfigType.WireGuard),
                _ => null,
            };
            if (profile is null)
            {
                msg = "Not a supported share link";
            }
            return profile;
        }
        catch (Exception ex)
        {
            msg = ex.Message;
            return null;
        }
    }

    private static ProfileItem? ResolveVmess(string str)
    {
        var json = Base64Decode(str["vmess://".Length..]);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string Get(string name) => root.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString() : "";
        return new ProfileItem
        {
            ConfigType = EConfigType.VMess,
            Remarks = Get("ps"),
            Address = Get("add"),
            Port = int.TryParse(Get("port"), out var port) ? port : 0,
            Id = Get("id"),
            AlterId = int.TryParse(Get("aid"), out var aid) ? aid : 0,
            Security = Get("scy") is { Length: > 0 } scy ? scy : "auto",
            Network = Get("net") is { Length: > 0 } net ? net : "tcp",
            RequestHost = Get("host"),
            Path = Get("path"),
            StreamSecurity = Get("tls"),
            Sni = Get("sni"),
            Alpn = Get("alpn"),
        };
    }

    /// <summary>scheme://secret@host:port?query#remarks, the secret being the id or password.</summary>
    private static ProfileItem? ResolveUri(string str, EConfigType type)
    {
        var uri = new Uri(str);
        var query = HttpUtility.ParseQueryString(uri.Query);
        var profile = new ProfileItem
        {
            ConfigType = type,
            Remarks = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),
            Address = uri.IdnHost,
            Port = uri.Port,
            Id = Uri.UnescapeDataString(uri.UserInfo),
            Security = query["encryption"] ?? (type == EConfigType.VLESS ? "none" : ""),
            Network = query["type"] ?? "tcp",
            RequestHost = query["host"] ?? "",
            Path = query["path"] ?? query["serviceName"] ?? "",
            StreamSecurity = query["security"] ?? (type == EConfigType.Trojan ? "tls" : ""),
            Sni = query["sni"] ?? query["peer"] ?? "",
            Alpn = query["alpn"] ?? "",
            Flow = query["flow"] ?? "",
            AllowInsecure = query["insecure"] ?? query["allowInsecure"] ?? "",
        };
        return profile;
    }

    /// <summary>SIP002 (ss://base64(method:password)@host:port#remarks) and the legacy ss://base64(method:password@host:port)#remarks.</summary>
    private static ProfileItem? ResolveShadowsocks(string str)
    {
        var body = str["ss://".Length..];
        var remarks = "";
        if (body.IndexOf('#') is var hash and >= 0)
        {
            remarks = Uri.UnescapeDataString(body[(hash + 1)..]);
            body = body[..hash];
        }
        if (body.IndexOf('?') is var q and >= 0)
        {
            body = body[..q];
        }
        if (!body.Contains('@'))
        {
            body = Base64Decode(body);
        }
        var at = body.LastIndexOf('@');
        if (at < 0)
        {
            return null;
        }
        var userInfo = body[..at];
        if (!userInfo.Contains(':'))
        {
            userInfo = Base64Decode(Uri.UnescapeDataString(userInfo));
        }
        var colon = userInfo.IndexOf(':');
        var (host, port) = SplitHostPort(body[(at + 1)..].TrimEnd('/'));
        if (colon < 0 || host is null)
        {
            return null;
        }
        return new ProfileItem
        {
            ConfigType = EConfigType.Shadowsocks,
            Remarks = remarks,
            Address = host,
            Port = port,
            Security = Uri.UnescapeDataString(userInfo[..colon]),
            Id = Uri.UnescapeDataString(userInfo[(colon + 1)..]),
            Network = "tcp",
        };
    }

    /// <summary>socks:// and http:// links: the user and password base64 encoded or plain, or none.</summary>
    private static ProfileItem? ResolveUserPass(string str, EConfigType type)
    {
        var uri = new Uri(str);
        var userInfo = Uri.UnescapeDataString(uri.UserInfo);
        if (userInfo.Length > 0 && !userInfo.Contains(':'))
        {
            userInfo = Base64Decode(userInfo);
        }
        var colon = userInfo.IndexOf(':');
        return new ProfileItem
        {
            ConfigType = type,
            Remarks = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),
            Address = uri.IdnHost,
            Port = uri.Port,
            Security = colon >= 0 ? userInfo[..colon] : userInfo,
            Id = colon >= 0 ? userInfo[(colon + 1)..] : "",
            Network = "tcp",
        };
    }

    private static (string? Host, int Port) SplitHostPort(string value)
    {
        var colon = value.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(value[(colon + 1)..], out var port))
        {
            return (null, 0);
        }
        return (value[..colon].Trim('[', ']'), port);
    }

    private static string Base64Decode(string value)
    {
        var clean = value.Trim().Replace('-', '+').Replace('_', '/').Replace("\r", "").Replace("\n", "");
        clean = clean.PadRight(clean.Length + (4 - clean.Length % 4) % 4, '=');
        return Encoding.UTF8.GetString(Convert.FromBase64String(clean));
    }
}
