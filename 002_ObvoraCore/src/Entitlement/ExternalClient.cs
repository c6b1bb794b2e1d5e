using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Obvora.Core.Entitlement;

/// <summary>
/// One payment order minted by the website. The client opens <see cref="PayUrl"/> to pay.
/// <para><see cref="PayBases"/> is the ordered set of payment redirector bases.</para></summary>
public sealed record ExternalOrder(string OrderNo, string PayUrl, string AmountCny)
{
    /// <summary>The ordered payment redirector bases.</summary>
    public IReadOnlyList<string> PayBases { get; init; } = [];
}

/// <summary>
/// One code the user bought and paid for, so the user can redeem the same paid code without re-buying.
/// </summary>
public sealed record ExternalPurchasedCode(
    string OrderNo,
    string ProductId,
    string Code,
    long PaidAtMillis);

/// <summary>
/// The classification of a code-redemption call.
/// </summary>
public abstract record ExternalRedeemOutcome
{
    /// <summary>The code was redeemed and a verification was returned.</summary>
    /// <param name="Verification">The verification returned for the redemption.</param>
    /// <param name="ExpiresAtMillis">The validity window's end when returned by the service.</param>
    public sealed record Granted(DefinitiveVerification Verification, long ExpiresAtMillis) : ExternalRedeemOutcome;

    /// <summary>A refusal of the redemption.</summary>
    /// <param name="Reason">A short refusal for bounded display.</param>
    public sealed record Rejected(string Reason) : ExternalRedeemOutcome;

    /// <summary>Network/timeout/malformed response before classification.</summary>
    public sealed record Unreachable() : ExternalRedeemOutcome;
}

/// <summary>
/// What the order status endpoint said, reduced to this client's classification.
/// </summary>
public abstract record ExternalOrderStatus
{
    /// <summary>The order was paid and redeemed.</summary>
    /// <param name="Verification">A confirmed Redeem verification.</param>
    /// <param name="RestoreCode">The paid code supplied for this redemption.</param>
    /// <param name="ExpiresAtMillis">The validity deadline from the same status response.</param>
    public sealed record Paid(DefinitiveVerification Verification, string RestoreCode, long ExpiresAtMillis) : ExternalOrderStatus;

    /// <summary>The order has been refunded.</summary>
    /// <param name="Verification">The matching refund verification from the status endpoint.</param>
    /// <param name="ExpiresAtMillis">The validity deadline supplied by the refund status.</param>
    public sealed record Refunded(DefinitiveVerification Verification, long ExpiresAtMillis) : ExternalOrderStatus;

    /// <summary>Completed status response but the order is not paid yet.</summary>
    public sealed record Pending() : ExternalOrderStatus;

    /// <summary>Completed non-transient failure status.</summary>
    /// <param name="Reason">A short bounded reason for display/logging.</param>
    public sealed record Failed(string Reason) : ExternalOrderStatus;

    /// <summary>Network/timeout/malformed response.</summary>
    public sealed record Unreachable() : ExternalOrderStatus;
}
