/*
 * Checks for, downloads and applies updates; UpdateService is the real one.
 */
namespace ClaudeUsage.Infrastructure.Update;

public interface IUpdateService
{
    event EventHandler PendingUpdateChanged;

    bool IsInstalled { get; }

    string? PendingUpdateVersion { get; }

    Task<string?> CheckAndDownloadAsync();

    void RestartToApplyUpdate();

    void ApplyPendingUpdateOnExit();
}
