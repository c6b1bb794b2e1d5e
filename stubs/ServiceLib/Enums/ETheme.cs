namespace ServiceLib.Enums;

public enum ETheme
{
    FollowSystem,
    Dark,
    Light,
}
