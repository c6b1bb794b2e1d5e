// Stand-in for the outside library ServiceLib: its settings model.
using ServiceLib.Enums;

namespace ServiceLib.Models.Configs;

/// <summary>The program's settings, saved as JSON in the config folder.</summary>
public class Config
{
    public string IndexId { get; set; } = "";
    public string SubIndexId { get; set; } = "";
    public UIItem UiItem { get; set; } = new();
    public GUIItem GuiItem { get; set; } = new();
    public TunModeItem TunModeItem { get; set; } = new();
    public SystemProxyItem SystemProxyItem { get; set; } = new();
    public SpeedTestItem SpeedTestItem { get; set; } = new();
    public RoutingBasicItem RoutingBasicItem { get; set; } = new();
    public List<InItem> Inbound { get; set; } = [new()];
}

public class UIItem
{
    public string CurrentLanguage { get; set; } = "";
    public string CurrentTheme { get; set; } = nameof(ETheme.FollowSystem);
    public int CurrentFontSize { get; set; } = 14;
    public bool Hide2TrayWhenClose { get; set; }
}

public class GUIItem
{
    public bool AutoRun { get; set; }
}

public class TunModeItem
{
    public bool EnableTun { get; set; }
}

public class SystemProxyItem
{
    public ESysProxyType SysProxyType { get; set; } = ESysProxyType.ForcedClear;
}

public class SpeedTestItem
{
    public string SpeedPingTestUrl { get; set; } = Global.SpeedPingTestUrl;
}

public class RoutingBasicItem
{
    public string RoutingIndexId { get; set; } = "";
}

public class InItem
{
    public int LocalPort { get; set; } = 10808;
    public bool AllowLANConn { get; set; }
}
