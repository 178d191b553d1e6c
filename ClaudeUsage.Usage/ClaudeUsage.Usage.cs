/*
 * Deserializes the usage reply JSON into internal wire DTOs, then maps them into immutable public
 * records for display. The public Map(string, DateTimeOffset) calls Parse, then the DTO overload
 * of Map, which builds the session, weekly and opus buckets, the extra-usage info, the 5h-limit
 * flag and the per-model ScopedLimit list. UsageResponseNotes.Describe takes the same parsed DTO
 * on its own path and turns unknown fields, unknown limit kinds, dropped scoped entries, locked
 * reasons and non-normal severities into note strings. Both paths share the kind constants and
 * IsUsableScopedLimit, so each weekly_scoped entry the mapper drops gets a note. No state is kept
 * between calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClaudeUsage.Usage;

/// <summary>
/// Wire shape of the organization usage response.
/// Kept internal: consumers see only the public <see cref="UsageSummary"/>.
/// </summary>
internal sealed class ClaudeUsageResponse
{
    // 'limits' + 'weekly_scoped_shares' carry more than the legacy five_hour /
    // seven_day / seven_day_opus fields, including per-model percentages.
    // [JsonExtensionData] preserves anything else for diagnostic reporting.
    [JsonPropertyName("five_hour")] public UsageBucketDto? FiveHour { get; init; }
    [JsonPropertyName("seven_day")] public UsageBucketDto? SevenDay { get; init; }
    [JsonPropertyName("seven_day_opus")] public UsageBucketDto? SevenDayOpus { get; init; }
    [JsonPropertyName("extra_usage")] public ExtraUsageDto? ExtraUsage { get; init; }
    [JsonPropertyName("limits")] public List<UsageLimitDto>? Limits { get; init; }
    [JsonPropertyName("weekly_scoped_shares")] public List<WeeklyScopedShareDto>? WeeklyScopedShares { get; init; }

    /// <summary>
    /// Receives every JSON property not bound above, such as "spend". Describe reads it to report
    /// keys it does not recognize.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// Entry from the response's 'limits' array. <see cref="Kind"/> 'session' mirrors
/// 'five_hour'; 'weekly_scoped' entries carry per-model 7d percentages.
/// Fields we don't map (unknown 'kind' values, severity, locked_reason)
/// are reported in the per-request notes.
/// </summary>
internal sealed class UsageLimitDto
{
    [JsonPropertyName("kind")] public string? Kind { get; init; }
    [JsonPropertyName("group")] public string? Group { get; init; }
    [JsonPropertyName("percent")] public double? Percent { get; init; }
    [JsonPropertyName("severity")] public string? Severity { get; init; }
    /// <summary>
    /// The value must parse as a DateTimeOffset, or deserialization of the whole reply fails.
    /// </summary>
    [JsonPropertyName("resets_at")] public DateTimeOffset? ResetsAt { get; init; }
    [JsonPropertyName("scope")] public LimitScopeDto? Scope { get; init; }

    // Untyped: null on usable limits; surfaced in a note only when a response
    // carries a concrete reason.
    [JsonPropertyName("locked_reason")] public JsonElement? LockedReason { get; init; }
}

internal sealed class LimitScopeDto
{
    [JsonPropertyName("model")] public LimitModelDto? Model { get; init; }
}

internal sealed class LimitModelDto
{
    // The API-side model id; unused — the panel shows display_name.
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; init; }
}

internal sealed class WeeklyScopedShareDto
{
    /// <summary>
    /// Zero-based position in the limits array. MapScopedLimits compares it with the loop index,
    /// which also counts entries that were skipped.
    /// </summary>
    [JsonPropertyName("limit_index")] public int? LimitIndex { get; init; }
    [JsonPropertyName("allowance_percent_of_weekly")] public double? AllowancePercentOfWeekly { get; init; }
}

internal sealed class UsageBucketDto
{
    /// <summary>
    /// A missing utilization leaves 0. Unlike scoped limits, the value is passed on without a range
    /// check.
    /// </summary>
    [JsonPropertyName("utilization")] public double Utilization { get; init; }
    [JsonPropertyName("resets_at")] public DateTimeOffset? ResetsAt { get; init; }

    // Expected to be null whenever the bucket reports a real utilization.
    [JsonPropertyName("locked_reason")] public JsonElement? LockedReason { get; init; }
}

internal sealed class ExtraUsageDto
{
    /// <summary>
    /// A missing is_enabled reads as false.
    /// </summary>
    [JsonPropertyName("is_enabled")] public bool IsEnabled { get; init; }
    [JsonPropertyName("monthly_limit")] public decimal? MonthlyLimit { get; init; }
    [JsonPropertyName("used_credits")] public decimal? UsedCredits { get; init; }
    [JsonPropertyName("utilization")] public double? Utilization { get; init; }
    [JsonPropertyName("currency")] public string? Currency { get; init; }
}

/// <summary>
/// Maps the wire shape into the immutable <see cref="UsageSummary"/> consumed by the UI.
/// The bucket windows are fixed-and-known (5h and 7d) so they're supplied here as constants
/// rather than guessed at display time — the multi-window presentation can read them directly.
/// </summary>
public static class UsageResponseMapper
{
    internal const string SessionKind = "session";
    internal const string WeeklyScopedKind = "weekly_scoped";

    private static readonly TimeSpan FiveHours = TimeSpan.FromHours(5);
    private static readonly TimeSpan SevenDays = TimeSpan.FromDays(7);

    /// <summary>
    /// With case-insensitive matching, property names that differ only in case still bind to the
    /// mapped properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Returns null when <paramref name="body"/> deserializes to null.</summary>
    public static UsageSummary? Map(string body, DateTimeOffset fetchedAt)
    {
        // Deserialize returns null for a body that is the JSON literal null, which gives a null
        // summary. Malformed JSON throws instead of returning null.
        return Parse(body) is { } dto ? Map(dto, fetchedAt) : null;
    }

    internal static ClaudeUsageResponse? Parse(string body)
    {
        return JsonSerializer.Deserialize<ClaudeUsageResponse>(body, JsonOptions);
    }

    internal static UsageSummary Map(ClaudeUsageResponse dto, DateTimeOffset fetchedAt)
    {
        // IsAuthenticated is always true on this path. FetchedAt comes from the caller, not from
        // the body.
        return new UsageSummary(
            MapBucket(dto.FiveHour, FiveHours),
            MapBucket(dto.SevenDay, SevenDays),
            MapBucket(dto.SevenDayOpus, SevenDays),
            MapExtra(dto.ExtraUsage),
            IsAuthenticated: true,
            FetchedAt: fetchedAt,
            HasFiveHourLimit: HasFiveHourLimit(dto))
        {
            ScopedLimits = MapScopedLimits(dto)
        };
    }

    /// <summary>
    /// When five_hour is absent but seven_day and the limits array are present, a 5h limit
    /// exists only if the limits array carries a "session" entry. Responses without a
    /// "limits" array are treated as having a 5h limit.
    /// </summary>
    private static bool HasFiveHourLimit(ClaudeUsageResponse dto)
    {
        // Only this one combination can report false. For example, seven_day plus limits
        // [{kind:"weekly_all"}] gives false, and adding a {kind:"session"} entry gives true. A
        // present five_hour, or a missing limits array, gives true.
        if (dto.FiveHour is null && dto.SevenDay is not null && dto.Limits is not null)
        {
            // The null-conditional skips null array entries. The kind match is exact and
            // case-sensitive.
            return dto.Limits.Any(static l => l?.Kind == SessionKind);
        }
        return true;
    }

    private static IReadOnlyList<ScopedLimit> MapScopedLimits(ClaudeUsageResponse dto)
    {
        // Without a limits array, weekly_scoped_shares are ignored entirely.
        if (dto.Limits is null) return Array.Empty<ScopedLimit>();

        var results = new List<ScopedLimit>();
        // An index loop is needed because limit_index refers to the raw array position, including
        // skipped entries.
        for (var i = 0; i < dto.Limits.Count; i++)
        {
            var limit = dto.Limits[i];
            if (!IsUsableScopedLimit(limit)) continue;

            // Takes the first share whose limit_index equals i, and later duplicates are ignored.
            // For example, with limits [session, weekly_scoped "Opus"] and a share {limit_index:1,
            // allowance_percent_of_weekly:40}, Opus gets 40. With no match the allowance is null.
            var share = dto.WeeklyScopedShares?.FirstOrDefault(s => s?.LimitIndex == i);
            // The null-forgiving operators rely on IsUsableScopedLimit having just checked the
            // display name and Percent. Percent passes only if it is non-null and between 0 and
            // 100.
            results.Add(new ScopedLimit(
                limit!.Scope!.Model!.DisplayName!,
                new UsageBucket(limit.Percent!.Value, limit.ResetsAt, ScopedLimit.Window),
                share?.AllowancePercentOfWeekly));
        }
        return results;
    }

    /// <summary>Whether <paramref name="limit"/> is a weekly_scoped entry the UI can show.</summary>
    internal static bool IsUsableScopedLimit(UsageLimitDto? limit)
    {
        // Null, a blank or whitespace-only display name, a missing percent, or one outside 0 to
        // 100 makes the entry unusable. The range includes both ends, so 0 and 100 pass.
        return limit?.Kind == WeeklyScopedKind
            && !string.IsNullOrWhiteSpace(limit.Scope?.Model?.DisplayName)
            && limit.Percent is >= 0 and <= 100;
    }

    private static UsageBucket? MapBucket(UsageBucketDto? dto, TimeSpan windowDuration)
    {
        // Each bucket takes the window passed in by the caller: 5h for five_hour and 7d for both
        // weekly buckets.
        return dto is null ? null : new UsageBucket(dto.Utilization, dto.ResetsAt, windowDuration);
    }

    private static ExtraUsageInfo? MapExtra(ExtraUsageDto? dto)
    {
        // The fields pass through unchanged, with nulls kept.
        return dto is null ? null : new ExtraUsageInfo(dto.IsEnabled, dto.MonthlyLimit, dto.UsedCredits, dto.Utilization, dto.Currency);
    }
}

/// <summary>
/// Builds the per-fetch human-readable notes about unexpected content in a usage response.
/// </summary>
internal static class UsageResponseNotes
{
    /// <summary>
    /// Compared case-sensitively, so "Normal" still produces a note.
    /// </summary>
    private const string NormalSeverity = "normal";

    /// <summary>
    /// These keys are recognized but not mapped, so they produce no note.
    /// </summary>
    private static readonly HashSet<string> KnownTopLevelKeys = new(StringComparer.Ordinal)
    {
        "spend", "seven_day_breakdown", "member_dashboard_available",
    };

    /// <summary>
    /// "weekly_all" is accepted here without a note, though the mapper builds nothing from it.
    /// </summary>
    private static readonly HashSet<string> KnownLimitKinds = new(StringComparer.Ordinal)
    {
        UsageResponseMapper.SessionKind, "weekly_all", UsageResponseMapper.WeeklyScopedKind,
    };

    /// <returns>An empty list when the response carried nothing worth reporting.</returns>
    public static IReadOnlyList<string> Describe(ClaudeUsageResponse dto)
    {
        var notes = new List<string>();

        // Null when the reply had no unbound properties.
        if (dto.ExtensionData is { } extension)
        {
            // Sorting by key with an ordinal comparison keeps the order of the notes stable
            // regardless of dictionary order.
            foreach (var (key, value) in extension.OrderBy(static e => e.Key, StringComparer.Ordinal))
            {
                // Unknown keys whose value is JSON null are not reported.
                if (value.ValueKind is not JsonValueKind.Null && !KnownTopLevelKeys.Contains(key))
                {
                    notes.Add($"Usage response: unknown top-level field '{key}'");
                }
            }
        }

        // Labels use the wire names so a note can be matched to the raw reply.
        AddLockedReason(notes, "five_hour", dto.FiveHour?.LockedReason);
        AddLockedReason(notes, "seven_day", dto.SevenDay?.LockedReason);
        AddLockedReason(notes, "seven_day_opus", dto.SevenDayOpus?.LockedReason);

        if (dto.Limits is not null)
        {
            for (var i = 0; i < dto.Limits.Count; i++)
            {
                // The index is passed so the dropped-entry note can name the array position.
                DescribeLimit(notes, i, dto.Limits[i]);
            }
        }

        return notes;
    }

    private static void DescribeLimit(List<string> notes, int index, UsageLimitDto? limit)
    {
        // Null entries in the limits array produce no note.
        if (limit is null) return;

        // "(none)" stands in for a missing kind in every message below.
        var kind = limit.Kind ?? "(none)";
        // The unknown-kind and dropped-scoped checks exclude each other. The lock and severity
        // checks still run for every non-null entry, so an entry of kind "monthly" with severity
        // "warning" yields two notes.
        if (limit.Kind is null || !KnownLimitKinds.Contains(limit.Kind))
        {
            notes.Add($"Usage response: limit of unknown kind '{kind}'");
        }
        else if (limit.Kind == UsageResponseMapper.WeeklyScopedKind
                 && !UsageResponseMapper.IsUsableScopedLimit(limit))
        {
            notes.Add($"Usage response: weekly_scoped entry at limits[{index}] dropped (no display name or percent outside 0 to 100)");
        }

        // The label carries only the kind, so two locked entries of the same kind give identical
        // notes.
        AddLockedReason(notes, $"limit '{kind}'", limit.LockedReason);

        // A null severity or exactly "normal" produces no note.
        if (limit.Severity is not null and not NormalSeverity)
        {
            notes.Add($"Usage response: limit '{kind}' has severity '{limit.Severity}'");
        }
    }

    private static void AddLockedReason(List<string> notes, string where, JsonElement? lockedReason)
    {
        // null / JSON null are the normal state for a usable bucket; anything else is worth noting.
        if (lockedReason is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } reason)
        {
            // GetRawText keeps the JSON form, so a string reason appears inside its quotes and an
            // object appears as its raw JSON text.
            notes.Add($"Usage response: {where} has locked_reason {reason.GetRawText()}");
        }
    }
}

/// <summary>
/// Immutable snapshot of session and weekly utilization. One call to
/// <see cref="UsageResponseMapper.Map(string,DateTimeOffset)"/> produces one of these, and
/// the caller decides which derived view (e.g. used-vs-remaining presentation) to feed the
/// UI layer. Keeping the summary itself in usage-percent terms means the parser stays free
/// of display concerns — a future multi-window view can read each bucket directly.
/// </summary>
/// <param name="HasFiveHourLimit">
/// True when the response carries a real session (5h) limit window. When false the UI
/// must suppress the five-hour row rather than show a permanent 0%.
/// Defaults to true.
/// </param>
public sealed record UsageSummary(
    UsageBucket? FiveHour,
    UsageBucket? SevenDay,
    UsageBucket? SevenDayOpus,
    ExtraUsageInfo? ExtraUsage,
    bool IsAuthenticated,
    DateTimeOffset? FetchedAt = null,
    bool HasFiveHourLimit = true)
{
    /// <summary>
    /// Per-model weekly usage reported by the account's plan limits (<c>limits</c> array,
    /// kind "weekly_scoped"). Empty when the plan exposes none.
    /// </summary>
    public IReadOnlyList<ScopedLimit> ScopedLimits { get; init; } = Array.Empty<ScopedLimit>();
}

/// <summary>
/// A per-model weekly usage limit from the 'limits' array. <see cref="Bucket"/> mirrors a
/// usage bucket — <see cref="UsageBucket.Utilization"/> is a percentage (0–100), the 7-day
/// window and reset time come from the same response — so the UI can reuse its existing
/// bucket/ring/grid rendering.
/// </summary>
public sealed record ScopedLimit(
    string DisplayName,
    UsageBucket Bucket,
    double? AllowancePercentOfWeekly)
{
    /// <summary>Weekly scoped limits cover a 7-day window.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(7);

    /// <summary>
    /// Short label for the usage grid's header row: the first two characters of
    /// <see cref="DisplayName"/>, or the whole name when it is shorter.
    /// </summary>
    public string ShortLabel => DisplayName.Length > 2 ? DisplayName[..2] : DisplayName;
}
