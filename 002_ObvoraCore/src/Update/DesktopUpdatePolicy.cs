using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Obvora.Core.Config;

namespace Obvora.Core.Update;

/// <summary>Everything about a desktop release downstream of the remote document: does it apply
/// to this install, which mirrors carry it (and in what order), and which asset. Pure - no
/// network, no filesystem and no settings. The release document may be absent; absent is normal.</summary>
public static class DesktopUpdatePolicy
{
    public const int Buckets = 100;

    /// <summary>OS and machine architecture, e.g. "win-x64". Uses OSArchitecture, which reports
    /// the machine rather than the running process.</summary>
    public static string RuntimeKey()
    {
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.Arm64 => "arm64",
            Architecture.X64 => "x64",
            var a => a.ToString().ToLowerInvariant()
        };
        return $"{os}-{arch}";
    }

    /// <summary>0..99, stable per install. CRC32 rather than GetHashCode: the same install must
    /// land in the same bucket on every run.</summary>
    public static int BucketFor(string installId)
    {
        // Unsigned modulo keeps the bucket in 0..99; a CRC of 1234567 gives bucket 67.
        return (int)(Crc32.HashToUInt32(Encoding.UTF8.GetBytes(installId)) % Buckets);
    }

    public static int RolloutPercent(ConfigResponse.DesktopVersion v)
    {
        // A negative percent means full rollout. Values above 100 clamp to 100, so every bucket
        // passes, and 0 admits only manual or forced checks.
        return v.RolloutPercent < 0 ? Buckets : Math.Clamp(v.RolloutPercent, 0, Buckets);
    }

    public static bool IsForced(int currentVersionCode, ConfigResponse.DesktopVersion v)
    {
        // A minimum of 0 or less never forces. Otherwise an install at or below the minimum
        // version is forced.
        return v.MinVersionCode > 0 && currentVersionCode <= v.MinVersionCode;
    }

    /// <summary>Mirrors with a base URL, the locale's preferred tier first (CN for a Chinese
    /// locale, abroad otherwise). With a Chinese locale and the VPN on, the document's order is
    /// kept.</summary>
    public static List<ConfigResponse.Mirror> OrderMirrors(IEnumerable<ConfigResponse.Mirror> mirrors, bool chinese, bool vpnConnected)
    {
        var ordered = mirrors.Where(m => !string.IsNullOrWhiteSpace(m.Base)).ToList();
        // With a Chinese locale and the VPN on, no tier is preferred.
        if (chinese && vpnConnected) return ordered;
        Func<ConfigResponse.Mirror, bool> preferred = chinese ? m => m.Cn : m => m.Abroad;
        var result = new List<ConfigResponse.Mirror>();
        // Where is a stable filter, so each tier keeps the document's relative order.
        result.AddRange(ordered.Where(preferred));
        result.AddRange(ordered.Where(m => !preferred(m)));
        return result;
    }

    public static string JoinUrl(string baseUrl, string fileName)
    {
        return baseUrl.EndsWith('/') ? baseUrl + fileName : $"{baseUrl}/{fileName}";
    }

    /// <summary>Whether the release offers an asset for this runtime and how to fetch it. Null
    /// when it does not apply.</summary>
    public static DesktopUpdateInfo? Plan(
        ConfigResponse.DesktopVersion? v, int currentVersionCode, string installId,
        string runtimeKey, bool chinese, bool vpnConnected, bool manual)
    {
        if (v == null || v.VersionCode <= currentVersionCode) return null;
        var forced = IsForced(currentVersionCode, v);
        // Manual and forced checks skip the rollout gate. Otherwise bucket 67 is offered only at
        // 68 percent or more.
        if (!manual && !forced && BucketFor(installId) >= RolloutPercent(v)) return null;
        if (!v.Files.TryGetValue(runtimeKey, out var fileName) || string.IsNullOrWhiteSpace(fileName))
            return null;
        var urls = OrderMirrors(v.Mirrors, chinese, vpnConnected)
            .Select(m => JoinUrl(m.Base, fileName)).ToList();
        if (urls.Count == 0) return null;
        // Without a digest the download cannot be verified, so there is no offer.
        if (!v.Sha256.TryGetValue(runtimeKey, out var sha) || string.IsNullOrWhiteSpace(sha))
            return null;
        // A missing size leaves 0, which the download treats as an unknown length.
        v.Size.TryGetValue(runtimeKey, out var size);
        // The digest is lowercased to match the lowercase hex that Sha256Async produces.
        return new DesktopUpdateInfo(v.VersionName, v.VersionCode, forced, fileName, urls,
            sha.ToLowerInvariant(), size, chinese ? v.Notes : v.NotesEnglish);
    }
}

/// <summary>One verified desktop update offer, ready to download and apply.</summary>
public sealed record DesktopUpdateInfo(
    string VersionName,
    int VersionCode,
    bool Forced,
    string FileName,
    IReadOnlyList<string> Urls,
    string Sha256,
    long Size,
    string Notes);
