// Stand-in for the outside library ServiceLib: its system proxy modes.
namespace ServiceLib.Enums;

public enum ESysProxyType
{
    ForcedClear = 0,
    ForcedChange = 1,
}
