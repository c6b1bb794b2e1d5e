/*
 * Either Success, which wraps the response, or Failure, which carries a reason and a retry delay
 * that defaults to zero.
 */
namespace Obvora.Core.Entitlement;

public abstract record ExternalAccountResult
{
    public sealed record Success(ExternalAccountResponse Response) : ExternalAccountResult;

    public sealed record Failure(string Reason, int RetryAfterSeconds = 0) : ExternalAccountResult;
}
