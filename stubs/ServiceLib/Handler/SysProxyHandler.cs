// Stand-in for the outside library ServiceLib: its system proxy and TUN handler (the operating system part is not changed).
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Configs;

namespace ServiceLib.Handler;

/// <summary>
/// Stand-in for the operating system's proxy settings and TUN device, which this program cannot
/// change here: it records what was asked, logs it and reports it back.
/// </summary>
public static class SysProxyHandler
{
    /// <summary>The system proxy as last asked: the local HTTP address, or null when cleared.</summary>
    public static string? SystemProxy { get; private set; }

    public static bool TunActive { get; private set; }

    public static bool UpdateSysProxy(Config config)
    {
        SystemProxy = config.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange
            ? $"127.0.0.1:{config.Inbound[0].LocalPort + 1}"
            : null;
        Logging.SaveLog($"System proxy (stand-in): {SystemProxy ?? "cleared"}");
        return true;
    }

    public static bool UpdateTun(bool enable)
    {
        TunActive = enable;
        Logging.SaveLog($"TUN mode (stand-in, no device here): {(enable ? "on" : "off")}");
        return true;
    }
}
