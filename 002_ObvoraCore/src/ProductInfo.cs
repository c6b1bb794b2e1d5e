using System.Reflection;

namespace Obvora.Core;

/// <summary>Version of the desktop program, from its assembly version: 1.2.3 has version code 10203.</summary>
public static class ProductInfo
{
    private static readonly Version Version = ReadVersion();

    public static string VersionName => $"{Version.Major}.{Version.Minor}.{Math.Max(0, Version.Build)}";

    public static int VersionCode => Version.Major * 10000 + Version.Minor * 100 + Math.Max(0, Version.Build);

    private static Version ReadVersion()
    {
        try
        {
            return Assembly.Load("v2rayN.Desktop").GetName().Version ?? new Version(1, 0, 0);
        }
        catch
        {
            return Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
        }
    }
}
