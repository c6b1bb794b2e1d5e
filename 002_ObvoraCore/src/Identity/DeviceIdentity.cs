using System.Text.RegularExpressions;
using ServiceLib.Common;
using Obvora.Core.Crypto;
using Obvora.Core.Storage;

namespace Obvora.Core.Identity;

/// <summary>
/// Local desktop device id: SHA-256 over "obvora-device\n"
/// + packageName + "\n" + machineSeed.  Domain-separated per package so the
/// local Obvora identity does not collide with another tool's id.
///
/// The seed is a stable OS machine GUID.  Windows uses MachineGuid and macOS
/// uses IOPlatformUUID; other systems use the machine-id path.
/// </summary>
public static class DeviceIdentity
{
    private const string Domain = "obvora-device";

    /// <summary>
    /// Computed once per process; later changes to the seed are not seen until restart.
    /// </summary>
    private static string? _cached;

    /// <summary>Stable device id.</summary>
    public static string DeviceId()
    {
        if (_cached is not null)
        {
            return _cached;
        }

        // The persisted random id is used only when no usable machine seed exists.
        var seed = MachineSeed() ?? FallbackId();
        // Every id depends on this package name, so changing it changes every device id.
        _cached = Compute("com.allatra.obvora.desktop", seed);
        return _cached;
    }

    /// <summary>Pure derivation (testable): SHA-256 over the domain-separated message.</summary>
    internal static string Compute(string packageName, string seed)
        => Base64Url.Sha256($"{Domain}\n{packageName}\n{seed}");

    private const string FallbackKey = "external_device_fallback_id_v1";

    /// <summary>Machine GUID; null when unavailable (then a persisted random id is used).</summary>
    internal static string? MachineSeed()
    {
        try
        {
            string? seed = null;
            if (OperatingSystem.IsWindows())
            {
                seed = WindowsMachineGuid();
            }
            else if (OperatingSystem.IsMacOS())
            {
                seed = MacPlatformUuid();
            }
            else if (File.Exists("/etc/machine-id"))
            {
                seed = File.ReadAllText("/etc/machine-id");
            }

            // Trimming drops the trailing newline of /etc/machine-id. Seeds shorter than 8
            // characters are rejected and fall back.
            seed = seed?.Trim();
            return seed is { Length: >= 8 } ? seed : null;
        }
        catch (Exception e)
        {
            // Any read failure is logged and treated as "no seed".
            Logging.SaveLog("Obvora.DeviceIdentity", e);
            return null;
        }
    }

    /// <summary>
    /// Windows: HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, via the native
    /// .NET registry API (NOT reg.exe, which is NOT path-hijack-safe: it loads
    /// reg.dll from the EXE dir, %PATH%, then %windir%\System32 — a planted
    /// reg.dll could feed a fabricated MachineGuid).
    /// </summary>
    private static string? WindowsMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

#pragma warning disable CA1416 // platform-guarded above
        // The 64-bit view makes a 32-bit process read the real key rather than the WOW6432Node
        // redirect.
        using var rootKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var cryptography = rootKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
        return cryptography?.GetValue("MachineGuid") as string;
#pragma warning restore CA1416
    }

    /// <summary>macOS: IOPlatformUUID from ioreg.</summary>
    private static string? MacPlatformUuid()
    {
        var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = System.Diagnostics.Process.Start(psi);
        if (p is null)
        {
            return null;
        }

        // Reading stdout to the end before waiting keeps a full pipe buffer from stalling the
        // child.
        var op = p.StandardOutput.ReadToEnd();
        p.WaitForExit(5000);
        // Only hex digits and hyphens are captured.
        var m = Regex.Match(op, "\"IOPlatformUUID\"\\s*=\\s*\"([0-9A-Fa-f-]+)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Last-resort id when no machine GUID can be read: a random id persisted
    /// in plain settings.  Survives restarts so the identity is
    /// stable until the local settings store is cleared.
    /// </summary>
    private static string FallbackId()
    {
        // A blank stored value counts as missing and is replaced.
        var stored = CoreStore.Instance.Get(FallbackKey);
        if (!string.IsNullOrWhiteSpace(stored))
        {
            return stored;
        }

        // The prefix keeps a fallback seed from ever equalling a real machine GUID.
        var generated = "fallback:" + Guid.NewGuid();
        CoreStore.Instance.Set(FallbackKey, generated);
        return generated;
    }
}
