/*
 * Keeps at most one pending restore action and runs it at most once, either on request or on
 * process exit. The static constructor hooks process exit on the class's first use.
 */
namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>登记一个恢复动作，进程退出时兜底执行。</summary>
internal static class TaskListRestore
{
    private static Action? _pending;

    static TaskListRestore()
    {
        // The hook exists only once Register, Clear or RestoreNow has been used.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RestoreNow();
    }

    /// <summary>登记恢复动作；重复登记覆盖前一个。</summary>
    public static void Register(Action restore) => Volatile.Write(ref _pending, restore);

    /// <summary>只在仍持有同一个恢复动作时撤销它，避免误删后来登记的新动作。</summary>
    public static void Clear(Action restore) => Interlocked.CompareExchange(ref _pending, null, restore);

    /// <summary>执行并清空。幂等：多条退出路径只会执行一次。</summary>
    public static void RestoreNow() => Interlocked.Exchange(ref _pending, null)?.Invoke();
}
