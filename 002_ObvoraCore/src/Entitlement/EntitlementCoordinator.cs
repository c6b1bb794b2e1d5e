/*
 * Keeps the device's entitlement state in step with a remote entitlement API and with what the
 * running core may use. Start installs the profile access hooks and two timers. One timer
 * refreshes from the server three seconds after start and then every six hours. The other checks
 * once a second whether the stored entitlement has flipped. Refresh, redeem and order polling
 * share one request gate, so only one server call runs at a time. Every verification is written
 * through ApplyAsync under the apply gate, which the expiry check also takes, and listeners hear
 * of changes through Changed and of a core stop through RunningCoreStopped.
 */
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using Obvora.Core.Config;
using Obvora.Core.Nodes;

namespace Obvora.Core.Entitlement;

using Config = ServiceLib.Models.Configs.Config;

public sealed class EntitlementCoordinator {
    /// <summary>
    /// Serializes changes to the stored entitlement, the premium node cache and the selected
    /// profile between ApplyAsync and the expiry check, so the check never reads state halfway
    /// through an apply.
    /// </summary>
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    /// <summary>
    /// Separate from the apply gate because each request ends in ApplyAsync; SemaphoreSlim is not
    /// reentrant, so sharing one gate would block on itself.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);

    private static readonly TimeSpan PeriodicInterval = TimeSpan.FromHours(6);
    private static readonly Lazy<EntitlementCoordinator> _instance = new(() => new EntitlementCoordinator());
    private Timer? _timer;
    private Timer? _expiryTimer;
    /// <summary>
    /// Set to 1 while CheckExpiryAsync runs; the one-second timer can fire again before a slow run
    /// finishes, and the Interlocked swap makes those overlapping ticks return at once.
    /// </summary>
    private int _checkingExpiry;
    /// <summary>
    /// Null until the first expiry check, so that first check always counts as a change, fires
    /// Changed and, when not entitled, clears premium nodes.
    /// </summary>
    private bool? _lastObservedEntitlement;

    public static EntitlementCoordinator Instance => _instance.Value;
    public event Action? Changed;
    public event Action? RunningCoreStopped;

    /// <summary>
    /// A true result from the core manager is treated as the running core having been stopped,
    /// which listeners are told about.
    /// </summary>
    private async Task EnforceAccessAsync() {
        if (await CoreManager.Instance.EnforceProfileAccessAsync()) {
            RunningCoreStopped?.Invoke();
        }
    }

    public bool IsEntitled => EntitlementStore.IsEntitled();

    public EntitlementRecord Record => EntitlementStore.Read();

    /// <summary>
    /// Decides from the config's language whether server calls ask for premium node content.
    /// </summary>
    public static bool IncludePremiumNodes(Config config) =>
        ManagedConfigFiles.UsesPremiumNodeApi(FreeNodeService.LanguageOf(config));

    /// <summary>
    /// The timers are created only once through ??=, so a later Start reinstalls the hooks but the
    /// timers keep the config captured by the first call.
    /// </summary>
    public void Start(Config config) {
        InstallAccessHooks();
        _timer ??= new Timer(
            async _ => {
                try {
                    await RefreshAsync(config);
                }
                catch (Exception ex) {
                    Logging.SaveLog("Obvora.entitlement.refresh", ex);
                }
            },
            null,
            TimeSpan.FromSeconds(3),
            PeriodicInterval);
        // Due time zero runs the first check immediately; CheckExpiryAsync catches and logs its
        // own exceptions.
        _expiryTimer ??= new Timer(
            async _ => await CheckExpiryAsync(config),
            null,
            TimeSpan.Zero,
            TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Member-only profiles may be activated, and protected profiles tested, only while entitled;
    /// any other profile always passes.
    /// </summary>
    public static void InstallAccessHooks() {
        ProfileAccessHooks.CanActivate =
            p => !ProfileAccessPolicy.IsMemberOnly(p) || EntitlementStore.IsEntitled();
        ProfileAccessHooks.CanTest =
            p => !ProfileAccessPolicy.IsProtected(p) || EntitlementStore.IsEntitled();
        ProfileAccessHooks.CanExpose = ProfileAccessPolicy.CanViewDetails;
        ProfileAccessHooks.AdjustDelay = ProfileAccessPolicy.WeighedDelay;
        ProductCoreConfig.Install();
    }

    private async Task CheckExpiryAsync(Config config) {
        if (Interlocked.Exchange(ref _checkingExpiry, 1) != 0) {
            return;
        }
        try {
            // Runs on every tick before the gate is taken, so a lapsed entitlement is enforced
            // within about a second even when the observed value has not changed.
            await EnforceAccessAsync();
            await _applyGate.WaitAsync();
            try {
                var now = IsEntitled;
                if (_lastObservedEntitlement != now) {
                    // Only a loss of entitlement clears and reapplies premium nodes; a gain just
                    // records the new value and notifies, leaving node content to the next server
                    // verification.
                    if (!now) {
                        PremiumNodeCache.Clear();
                        await FreeNodeService.Instance.ReapplyPremiumNodesAsync(config);
                    }
                    _lastObservedEntitlement = now;
                    Changed?.Invoke();
                }
            }
            finally {
                _applyGate.Release();
            }
        }
        catch (Exception ex) {
            Logging.SaveLog("Obvora.entitlement.expiry", ex);
        }
        finally {
            Volatile.Write(ref _checkingExpiry, 0);
        }
    }

    /// Queries the server for a definitive verification and applies it.
    public async Task<bool> RefreshAsync(Config config, CancellationToken ct = default) {
        // If ct is cancelled while waiting, WaitAsync throws before the try, so no Release happens
        // for a gate that was never taken.
        await _requestGate.WaitAsync(ct);
        try {
            return await RefreshInternalAsync(config, ct);
        }
        finally {
            _requestGate.Release();
        }
    }

    private async Task<bool> RefreshInternalAsync(Config config, CancellationToken ct) {
        var now = EntitlementStore.Now();
        var v = await ExternalEntitlementApi.Instance.QueryAsync(IncludePremiumNodes(config), now, ct);
        if (v is null) {
            await EnforceAccessAsync();
            return IsEntitled; // network failure or no definitive body: leave state untouched
        }
        // ApplyAsync logs its own failures, so the value returned below is whatever ended up
        // stored, even when the apply failed.
        await ApplyAsync(config, v, v.ExpiresAtMillis);
        return IsEntitled;
    }

    /// Redeems a voucher code. A revoked code is forgotten from this device's
    /// retry memory.
    public async Task<ExternalRedeemOutcome> RedeemAsync(
        Config config, string code, CancellationToken ct = default) {
        await _requestGate.WaitAsync(ct);
        try {
            return await RedeemInternalAsync(config, code, ct);
        }
        finally {
            _requestGate.Release();
        }
    }

    private async Task<ExternalRedeemOutcome> RedeemInternalAsync(
        Config config, string code, CancellationToken ct) {
        var outcome = await ExternalEntitlementApi.Instance.RedeemAsync(
            code.Trim(), IncludePremiumNodes(config), EntitlementStore.Now(), ct);
        // Any other outcome, including other rejection reasons, is returned without touching local
        // state.
        switch (outcome) {
            case ExternalRedeemOutcome.Granted granted:
                RedeemedCodeStore.Remember(code, EntitlementStore.Now());
                await ApplyAsync(config, granted.Verification, granted.ExpiresAtMillis);
                break;
            case ExternalRedeemOutcome.Rejected {
                Reason: "code_revoked"
            }:
                RedeemedCodeStore.ForgetIfMatches(code);
                break;
        }
        return outcome;
    }

    /// Polls an order and applies a paid or refunded order into local
    /// storage.
    public async Task<ExternalOrderStatus?> PollOrderAsync(
        Config config, string orderNo, CancellationToken ct = default) {
        await _requestGate.WaitAsync(ct);
        try {
            return await PollOrderInternalAsync(config, orderNo, ct);
        }
        finally {
            _requestGate.Release();
        }
    }

    private async Task<ExternalOrderStatus?> PollOrderInternalAsync(
        Config config, string orderNo, CancellationToken ct) {
        var status = await ExternalEntitlementApi.Instance.OrderStatusAsync(
            orderNo, IncludePremiumNodes(config), EntitlementStore.Now(), ct);
        // Any other status, or a null result, leaves local state unchanged.
        switch (status) {
            case ExternalOrderStatus.Paid paid:
                await ApplyAsync(config, paid.Verification, paid.ExpiresAtMillis);
                break;
            case ExternalOrderStatus.Refunded refunded:
                // Apply the definitive verification, possibly revoking a stale
                // entitlement.
                await ApplyAsync(config, refunded.Verification, refunded.ExpiresAtMillis);
                break;
        }
        return status ?? null;
    }

    public async Task ApplyAsync(Config config, DefinitiveVerification verification, long expiresAtMillis) {
        // Recorded inside the gate, but both events fire after the gate is released, so a handler
        // that reaches ApplyAsync or the expiry check does not wait on this call.
        bool coreStopped = false;
        await _applyGate.WaitAsync();
        try {
            var wasEntitled = IsEntitled;
            // A failed store throws into the catch below, which skips every later step; Changed
            // still fires afterwards.
            if (!EntitlementStore.Store(verification, expiresAtMillis)) {
                throw new IOException("Unable to persist entitlement");
            }
            coreStopped = await CoreManager.Instance.EnforceProfileAccessAsync();
            PremiumSlotNotice.Remember(verification.PremiumSlotHeld);
            if (verification.Active) {
                // Active with node content refreshes the cache. Active without content but with
                // the slot held clears it. Active with neither keeps the existing cache.
                if (verification.PremiumNodes is not null) {
                    PremiumNodeCache.Store(
                        verification.PremiumNodes.Content,
                        verification.PremiumNodes.ValidUntilMillis);
                }
                else if (verification.PremiumSlotHeld) {
                    PremiumNodeCache.Clear();
                }
                await FreeNodeService.Instance.ReapplyPremiumNodesAsync(config);
            }
            else {
                PremiumNodeCache.Clear();
                // When inactive and the selected profile is member-only, the core is stopped and
                // the first profile that is not member-only becomes the saved selection; if there
                // is none, the selection is kept with the core stopped.
                var active = await AppManager.Instance.GetProfileItem(config.IndexId);
                if (ProfileAccessPolicy.IsMemberOnly(active)) {
                    await CoreManager.Instance.CoreStop();
                    var profiles = await AppManager.Instance.ProfileItems("30e3cf73579bd567ce998616eb165388") ?? [];
                    var next = profiles.FirstOrDefault(
                        p => !ProfileAccessPolicy.IsMemberOnly(p));
                    if (next != null) {
                        config.IndexId = next.IndexId;
                        await ConfigHandler.SaveConfig(config);
                    }
                }
                await FreeNodeService.Instance.ReapplyPremiumNodesAsync(config);
            }
            Logging.SaveLog($"Obvora: entitlement applied active={verification.Active} validUntil={verification.ValidUntilMillis} (was {wasEntitled})");
        }
        catch (Exception ex) {
            Logging.SaveLog("Obvora.EntitlementCoordinator.apply", ex);
        }
        finally {
            _applyGate.Release();
        }
        Changed?.Invoke();
        if (coreStopped) {
            RunningCoreStopped?.Invoke();
        }
    }
}

public sealed record VerifiedPremiumNodeSet(string Content, long ValidUntilMillis);

/// Recognizable definitive result of an entitlement verification.
public sealed record DefinitiveVerification(
    bool Active, long VerifiedAtMillis, long ValidUntilMillis, string Source,
    VerifiedPremiumNodeSet? PremiumNodes = null, bool PremiumSlotHeld = false) {
    /// <summary>
    /// Not part of the positional constructor, so it stays 0 unless set with an initializer.
    /// </summary>
    public long ExpiresAtMillis { get; init; }
}

public sealed record ExternalPlanPrice(string ProductId, int Days, string PriceCny);

/// Plan prices plus the payment-target display lists.
public sealed record ExternalCatalog(
    IReadOnlyList<ExternalPlanPrice> Plans,
    IReadOnlyList<string> Channels) {
    /// <summary>
    /// Empty unless set with an initializer.
    /// </summary>
    public IReadOnlyList<string> PayBases { get; init; } = [];

    /// <summary>
    /// Returns the first plan whose ProductId matches by ordinal string equality, or null when no
    /// plan matches.
    /// </summary>
    public ExternalPlanPrice? Price(string productId) =>
        Plans.FirstOrDefault(p => p.ProductId == productId);
}
