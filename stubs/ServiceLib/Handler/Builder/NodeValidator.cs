// Stand-in for the outside library ServiceLib: its server validator.
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler.Builder;

public sealed record NodeValidatorResult(bool Success, string Message = "");

/// <summary>Checks a server before it is imported or started.</summary>
public static class NodeValidator
{
    private static readonly HashSet<string> Networks = ["tcp", "ws", "grpc", "h2", "http", "kcp", "quic", "xhttp", "httpupgrade", "raw"];
    private static readonly HashSet<string> ShadowsocksMethods =
    [
        "aes-128-gcm", "aes-256-gcm", "chacha20-poly1305", "chacha20-ietf-poly1305", "none", "plain",
        "2022-blake3-aes-128-gcm", "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305",
    ];

    /// <summary>The id or password of the server has the form its protocol needs.</summary>
    public static NodeValidatorResult ValidateCredentials(ProfileItem profile)
    {
        return profile.ConfigType switch
        {
            EConfigType.VMess or EConfigType.VLESS when !Guid.TryParse(profile.Id, out _) => new(false, "Invalid id"),
            EConfigType.Trojan or EConfigType.Hysteria2 or EConfigType.WireGuard when profile.Id.Trim().Length == 0 => new(false, "Missing password"),
            EConfigType.Shadowsocks when profile.Id.Length == 0 || !ShadowsocksMethods.Contains(profile.Security.ToLowerInvariant()) => new(false, "Invalid method or password"),
            _ => new(true),
        };
    }

    /// <summary>The server can be run by the core: a host, a port, a known transport and a protocol the core supports.</summary>
    public static NodeValidatorResult Validate(ProfileItem profile, ECoreType coreType)
    {
        if (profile.Address.Trim().Length == 0 || profile.Address.Contains(' '))
        {
            return new(false, "Invalid address");
        }
        if (profile.Port is <= 0 or > 65535)
        {
            return new(false, "Invalid port");
        }
        if (coreType is ECoreType.Xray && !Global.XraySupportConfigType.Contains(profile.ConfigType))
        {
            return new(false, $"{coreType} does not support {profile.ConfigType}");
        }
        if (profile.Network.Length > 0 && !Networks.Contains(profile.Network))
        {
            return new(false, "Invalid transport");
        }
        return new(true);
    }
}
