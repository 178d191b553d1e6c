namespace ClaudeUsage.Usage;

/// <summary>
/// Snapshot of the pay-as-you-go "Extra Usage" balance from the usage API.
/// </summary>
/// <param name="IsEnabled">Whether Extra Usage is enabled for this account.</param>
/// <param name="MonthlyLimit">Monthly spend limit in the account's currency (null if not set).</param>
/// <param name="UsedCredits">Amount used so far this month (null if unknown).</param>
/// <param name="Utilization">Percentage consumed of the monthly limit (null if unknown).</param>
/// <param name="Currency">ISO 4217 currency code, e.g. "EUR".</param>
public sealed record ExtraUsageInfo(
    bool IsEnabled,
    decimal? MonthlyLimit,
    decimal? UsedCredits,
    double? Utilization,
    string Currency);
