/*
 * Reads and writes named byte secrets, picking a backend by the running OS on each call. On
 * Windows the secret is a file under the config secrets folder, encrypted per user with DPAPI. On
 * macOS it is a Keychain generic password set through the security command-line tool. Elsewhere it
 * is a plain file limited to user read/write. Get and Set catch every exception, log it and return
 * null or false, and GetOrCreate builds on them to create a random secret on first use.
 */
namespace Obvora.Core.Storage;

using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ServiceLib.Common;

/// <summary>
/// Named secret blobs for core-owned persistence.
/// - Windows: one file under the config root, encrypted with Data Protection
///   (DPAPI, user scope).
/// - macOS: macOS Keychain.
/// - other platforms: plain file under the config root, best effort.
/// </summary>
public static class SecretStore
{
    private const string KeychainService = "com.allatra.obvora.desktop";
    /// <summary>
    /// DPAPI extra entropy; Protect and Unprotect must get the same bytes, so changing this string
    /// makes existing Windows secret files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(KeychainService + ":secret-store-v1");

    public static byte[]? Get(string name)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return GetWindows(name);
            if (OperatingSystem.IsMacOS()) return GetMac(name);
            return GetFile(name);
        }
        catch (Exception e)
        {
            Logging.SaveLog("Obvora.SecretStore.Get", e);
            return null;
        }
    }

    public static bool Set(string name, byte[] value)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return SetWindows(name, value);
            if (OperatingSystem.IsMacOS()) return SetMac(name, value);
            return SetFile(name, value);
        }
        catch (Exception e)
        {
            Logging.SaveLog("Obvora.SecretStore.Set", e);
            return false;
        }
    }

    /// Returns the stored secret, generating and persisting one on first use.
    public static byte[] GetOrCreate(string name, int randomLength)
    {
        var existing = Get(name);
        // An empty stored value counts as absent and is replaced by fresh random bytes.
        if (existing is { Length: > 0}) return existing;
        var fresh = RandomNumberGenerator.GetBytes(randomLength);
        if (!Set(name, fresh))
        {
            // Unlike Get and Set, this throws, so a caller never receives a secret that was not
            // persisted.
            throw new InvalidOperationException($"Unable to persist secret '{name}'");
        }
        return fresh;
    }

    /// <summary>
    /// Used by the Windows and plain-file backends; for example, name "x" maps to secrets/x.bin
    /// under the config root.
    /// </summary>
    private static string FilePath(string name) => ServiceLib.Common.Utils.GetConfigPath(Path.Combine("secrets", name + ".bin"));

    [SupportedOSPlatform("windows")]
    private static byte[]? GetWindows(string name)
    {
        var path = FilePath(name);
        if (!File.Exists(path)) return null;
        return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
    }

    [SupportedOSPlatform("windows")]
    private static bool SetWindows(string name, byte[] value)
    {
        var path = FilePath(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(value, Entropy, DataProtectionScope.CurrentUser));
        return true;
    }

    private static byte[]? GetMac(string name)
    {
        // The account is the secret name and the service is the fixed constant; -w prints only the
        // password, which SetMac stored as Base64.
        var (code, output) = RunSecurity("find-generic-password", "-a", name, "-s", KeychainService, "-w");
        // A non-zero exit, such as when no matching item exists, is reported as an absent secret.
        if (code != 0) return null;
        var text = output.Trim();
        return text.Length == 0 ? null : Convert.FromBase64String(text);
    }

    private static bool SetMac(string name, byte[] value)
    {
        // -U updates an existing item with the same account and service instead of failing on the
        // duplicate.
        var (code, _) = RunSecurity("add-generic-password", "-a", name, "-s", KeychainService, "-w", Convert.ToBase64String(value), "-U");
        return code == 0;
    }

    private static (int ExitCode, string Output) RunSecurity(params string[] args)
    {
        var psi = new ProcessStartInfo("/usr/bin/security") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }
        using var process = Process.Start(psi)!;
        // Stdout is read to the end before waiting, so the child does not stall on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(10000);
        return (process.ExitCode, output);
    }

    private static byte[]? GetFile(string name)
    {
        var path = FilePath(name);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    private static bool SetFile(string name, byte[] value)
    {
        var path = FilePath(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, value);
        if (!OperatingSystem.IsWindows())
        {
            // Restricts the file to owner read and write (0600), because on this path the bytes
            // are stored unencrypted.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return true;
    }
}
