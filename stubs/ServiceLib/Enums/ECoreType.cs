// Stand-in for the outside library ServiceLib: its proxy core types.
namespace ServiceLib.Enums;

public enum ECoreType
{
    Xray = 2,
}
