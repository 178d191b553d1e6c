/*
 * How one usage fetch ended; UsagePollingService decides from it whether to keep the last data.
 */
namespace ClaudeUsage.Infrastructure.Claude;

public enum UsageFetchStatus
{
    Ok,
    NoCredentials,
    CredentialsUnreadable,
    TokenExpired,
    Unauthorized,
    RateLimited,
    TransientApiError,
}
