// Stand-in for the outside library ServiceLib: its themes.
namespace ServiceLib.Enums;

public enum ETheme
{
    FollowSystem,
    Dark,
    Light,
}
