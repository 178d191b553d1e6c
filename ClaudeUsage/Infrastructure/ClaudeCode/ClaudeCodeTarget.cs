/*
 * Identifies one place where claude runs. The two factories are the only way to build it, so
 * exactly one of ClaudePath and Distribution is set, and ClaudeCodeCommands can branch on
 * Distribution alone. As a record it compares by value.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

/// <summary>
/// Where Claude Code runs.
/// </summary>
public sealed record ClaudeCodeTarget
{
    public const string WindowsName = "Windows";

    private ClaudeCodeTarget(string name, string? claudePath, string? distribution)
    {
        this.Name = name;
        this.ClaudePath = claudePath;
        this.Distribution = distribution;
    }

    /// <summary>
    /// What the page shows: "Windows" or the distribution name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The Windows-native claude.exe; <c>null</c> for a WSL target.
    /// </summary>
    public string? ClaudePath { get; }

    /// <summary>
    /// The WSL distribution; <c>null</c> for the Windows target.
    /// </summary>
    public string? Distribution { get; }

    public static ClaudeCodeTarget Windows(string claudePath)
    {
        return new ClaudeCodeTarget(WindowsName, claudePath, distribution: null);
    }

    public static ClaudeCodeTarget Wsl(string distribution)
    {
        // For WSL the display name is the distribution name itself, e.g. Wsl("Ubuntu") has Name
        // "Ubuntu".
        return new ClaudeCodeTarget(distribution, claudePath: null, distribution);
    }
}
