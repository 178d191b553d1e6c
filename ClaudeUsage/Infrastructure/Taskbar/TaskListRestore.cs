/*
 * Keeps at most one pending restore action and runs it at most once, either on request or on
 * process exit. The static constructor hooks process exit on the class's first use.
 */
namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>Holds one restore action and runs it when the process exits, if nothing ran it before.</summary>
internal static class TaskListRestore
{
    private static Action? _pending;

    static TaskListRestore()
    {
        // The hook exists only once Register, Clear or RestoreNow has been used.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RestoreNow();
    }

    /// <summary>Holds the restore action; a later one replaces the earlier one.</summary>
    public static void Register(Action restore) => Volatile.Write(ref _pending, restore);

    /// <summary>Drops the action only while it is still the one held, so a newer one stays.</summary>
    public static void Clear(Action restore) => Interlocked.CompareExchange(ref _pending, null, restore);

    /// <summary>Runs and clears it. Idempotent: of several exit paths only the first runs it.</summary>
    public static void RestoreNow() => Interlocked.Exchange(ref _pending, null)?.Invoke();
}
