/*
 * Gives the JSON shape of the credentials file, mapped by System.Text.Json through the property
 * names shown, and the record that each fetch attempt returns. UsageFetchResult pairs a status
 * with an optional summary, raw body and notes. Ok fills in all of them, while Failure carries
 * only the status.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ClaudeUsage.Usage;

namespace ClaudeUsage.Infrastructure.Claude.Models;

internal sealed class CredentialsFile
{
    [JsonPropertyName("claudeAiOauth")]
    public OAuthCredentials? ClaudeAiOauth { get; init; }
}

internal sealed class OAuthCredentials
{
    [JsonPropertyName("accessToken")]
    public string? AccessToken { get; init; }

    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; init; }

    /// <summary>
    /// If the property is absent, this stays 0.
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public long ExpiresAt { get; init; }

    [JsonPropertyName("subscriptionType")]
    public string? SubscriptionType { get; init; }

    [JsonPropertyName("rateLimitTier")]
    public string? RateLimitTier { get; init; }
}

/// <summary>
/// Outcome of one fetch attempt. Only <see cref="UsageFetchStatus.Ok"/> carries data.
/// </summary>
public sealed record UsageFetchResult(
    UsageFetchStatus Status,
    UsageSummary? Summary,
    string? RawBody = null)
{
    /// <summary>
    /// Human-readable observations from the raw response. Surfaced once in the log, never shown to the user.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    public static UsageFetchResult Ok(UsageSummary summary, string rawBody, IReadOnlyList<string>? notes = null) =>
        new(UsageFetchStatus.Ok, summary, rawBody) { Notes = notes ?? Array.Empty<string>() };

    /// <summary>
    /// A failure has a null RawBody and empty Notes, so nothing is recorded or logged from it.
    /// </summary>
    public static UsageFetchResult Failure(UsageFetchStatus status) => new(status, Summary: null);

    /// <summary>
    /// True for these three statuses only; RateLimited, Unauthorized and NoCredentials, for
    /// example, give false.
    /// </summary>
    public bool IsTransient => Status is
        UsageFetchStatus.TokenExpired or
        UsageFetchStatus.CredentialsUnreadable or
        UsageFetchStatus.TransientApiError;
}
