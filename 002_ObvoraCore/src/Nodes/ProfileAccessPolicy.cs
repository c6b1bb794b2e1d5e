/*
 * Classifies profiles by a marker in their remarks and by the free-quota lock, and derives from
 * that what the UI may show, edit, share or connect to. A profile is protected when its remarks
 * carry the current suffix or the legacy prefix. Member-only also covers profiles locked by the
 * quota, and only the view, edit and share checks use that wider test.
 */
using ServiceLib;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using Obvora.Core.Crypto;

namespace Obvora.Core.Nodes;

/// Member-only classification of profiles and what may be shown of them.
public static class ProfileAccessPolicy
{
    public const string FreeSubId = "30e3cf73579bd567ce998616eb165388";
    public const string BuiltInSubId = "68045985735653d087f9a379adf7e6d2";

    /// <summary>
    /// Null, or any id other than the two managed subscriptions, gives false.
    /// </summary>
    public static bool IsManagedSubscription(string? subid) => subid != null && ManagedSubscriptionIds.Contains(subid);
    private static readonly HashSet<string> ManagedSubscriptionIds = [FreeSubId, BuiltInSubId];

    /// Invisible suffix marking member-only remarks; the legacy prefix is still recognized.
    public const string ProtectedRemarkSuffix = "\u2063\u2060\u2063\u2060\u2063";
    private const string LegacyProtectedRemarkPrefix = "__LOCKED_V1__";

    public static bool IsProtected(ProfileItem? profile)
    {
        if (profile is null)
            return false;
        return HasProtectedMarker(profile.Remarks);
    }

    /// Protected by its marker or locked by the free quota.
    public static bool IsMemberOnly(ProfileItem? profile)
    {
        if (profile is null)
            return false;
        return HasProtectedMarker(profile.Remarks)
            || Policy.FreeQuota.IsLocked(profile.IndexId);
    }

    public static int WeighedDelay(ProfileItem profile, int measured)
    {
        // Protected profiles report half their measured delay, never below 1 so they stay apart
        // from failed tests: 301 becomes 150 and 1 stays 1. Zero or negative results pass through
        // unchanged.
        if (measured <= 0 || !IsProtected(profile))
            return measured;
        return Math.Max(1, measured / 2);
    }

    public static bool CanViewDetails(ProfileItem? profile) => !IsMemberOnly(profile);

    public static bool CanEdit(ProfileItem? profile) => !IsMemberOnly(profile);

    public static bool CanShare(ProfileItem? profile) => !IsMemberOnly(profile);

    public static bool CanAccess(ProfileItem? profile, bool hasPremiumAccess)
    {
        if (profile is null)
            return false;
        // Only the remarks marker gates access here, so a profile locked by the free quota alone
        // is still accessible.
        return hasPremiumAccess || !IsProtected(profile);
    }

    /// Returns the visible remarks for a member-only profile.
    public static string DisplayRemarks(ProfileItem profile)
    {
        if (!IsProtected(profile))
            return profile.Remarks;
        return StripProtectedMarker(profile.Remarks);
    }

    public static bool HasProtectedMarker(string? remarks)
    {
        if (remarks == null)
            return false;
        // The suffix may appear anywhere in the remarks and the legacy prefix only at the start;
        // both checks use ordinal comparison.
        return remarks.Contains(ProtectedRemarkSuffix, StringComparison.Ordinal)
            || remarks.StartsWith(LegacyProtectedRemarkPrefix, StringComparison.Ordinal);
    }

    public static string StripProtectedMarker(string? remarks)
    {
        // The caller must pass non-null remarks. The suffix is removed only at the end, together
        // with any whitespace before it, so Tokyo followed by a space and the suffix becomes
        // Tokyo, and __LOCKED_V1__: Osaka becomes Osaka.
        var s = remarks!.EndsWith(ProtectedRemarkSuffix, StringComparison.Ordinal)
            ? remarks[..^ProtectedRemarkSuffix.Length].TrimEnd()
            : remarks;
        if (s.StartsWith(LegacyProtectedRemarkPrefix, StringComparison.Ordinal))
        {
            s = s[LegacyProtectedRemarkPrefix.Length..];
            if (s.StartsWith(':')) s = s[1..];
            s = s.TrimStart();
        }
        return s;
    }
}
