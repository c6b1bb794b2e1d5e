namespace ServiceLib.Enums;

public enum ECoreType
{
    Xray = 2,
    v2fly = 3,
}
