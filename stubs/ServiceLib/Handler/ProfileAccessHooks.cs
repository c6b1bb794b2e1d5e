// Stand-in for the outside library ServiceLib: its gate over which servers may be used.
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler;

/// <summary>The gate a product installs over the servers: whether one may be selected or started, tested, shown in detail, and how its delay is shown.</summary>
public static class ProfileAccessHooks
{
    public static Func<ProfileItem?, bool> CanActivate { get; set; } = _ => true;

    public static Func<ProfileItem?, bool> CanTest { get; set; } = _ => true;

    public static Func<ProfileItem?, bool> CanExpose { get; set; } = _ => true;

    public static Func<ProfileItem, int, int> AdjustDelay { get; set; } = (_, delay) => delay;

    /// <summary>What the user is told when a server is refused.</summary>
    public static string DeniedMessage { get; set; } = "This server is not available.";

    public static bool IsAllowed(ProfileItem? profile) => profile is not null && CanActivate(profile);
}
