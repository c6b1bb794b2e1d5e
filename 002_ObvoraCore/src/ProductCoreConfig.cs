using System.Text.Json;
using Obvora.Core.Entitlement;
using Obvora.Core.Routing;
using Obvora.Core.Security;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.CoreConfigs;

namespace Obvora.Core;

/// <summary>
/// The product's rules in every core config: secure browsing and per-app routing, applied before
/// the config is written. Remembers what it applied, so a change of entitlement or of those
/// settings shows the running config as stale.
/// </summary>
public static class ProductCoreConfig
{
    private static string? _applied;

    public static void Install() => CoreConfigHandler.BeforeWrite = Apply;

    public static void Apply(V2rayConfig config)
    {
        AppSplit.Apply(config);
        SecureBrowsing.Apply(config);
        _applied = State();
    }

    /// <summary>True while a core runs with rules that no longer match the current settings.</summary>
    public static bool IsStale => CoreManager.Instance.IsRunning && _applied is not null && _applied != State();

    private static string State() =>
        $"{EntitlementStore.IsEntitled()}|{SecureBrowsing.Enabled}|{AppSplit.Mode}|{JsonSerializer.Serialize(AppSplit.Entries)}";
}
