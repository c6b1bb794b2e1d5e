// Stand-in for the outside library ServiceLib: its string and server type extensions.
using System.Diagnostics.CodeAnalysis;
using ServiceLib.Enums;

namespace ServiceLib.Common;

public static class Extension
{
    public static bool IsNotEmpty([NotNullWhen(true)] this string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>Types made of other profiles or a whole core config, which a plain server test cannot take.</summary>
    public static bool IsComplexType(this EConfigType configType) => configType is EConfigType.Custom;
}
