using Obvora.Core.Storage;

namespace Obvora.Core.Entitlement;

/// <summary>Server-defined "premium slot held" notice, remembered locally as a simple marker.</summary>
public static class PremiumSlotNotice
{
    public const string SlotHeld = "slot_held";
    const string Key = "external_premium_slot_held";

    /// <summary>True when access is active, no premium nodes are available and the notice says the slot is held.</summary>
    public static bool IsHeld(bool active, bool premiumNodesAvailable, string notice)
        => active && !premiumNodesAvailable && notice == SlotHeld;

    /// <summary>Persists the marker only on change, so the steady state performs no store write at all.</summary>
    public static void Remember(bool held)
    {
        // Null deletes the key, so false is kept as absence, which Current reads as false.
        if (Current != held) CoreStore.Instance.Set(Key, held ? "1" : null);
    }

    public static bool Current => CoreStore.Instance.Get(Key) == "1";
}
