/*
 * Reads the session folder and distro through the lookup function passed to the constructor;
 * Process uses the real environment. Both properties read anew on each access, and blank values
 * count as unset.
 */
namespace ClaudeUsage.Mcp.Projects;

/// <summary>
/// What the environment tells <c>claude-usage-mcp</c> beyond its own options:
/// the folder of the session, and its distro.
/// </summary>
/// <remarks>
/// A tool takes the project from its own <c>path</c> option first; only a
/// tool called without one falls back to <c>CLAUDE_PROJECT_DIR</c>.
/// </remarks>
internal sealed class SessionEnvironment(Func<string, string?> read)
{
    /// <summary>
    /// The environment variable holding the folder of the session.
    /// </summary>
    public const string ProjectDirVariable = "CLAUDE_PROJECT_DIR";

    /// <summary>
    /// The environment variable holding the distro of a session under WSL.
    /// </summary>
    public const string DistroVariable = "WSL_DISTRO_NAME";

    /// <summary>The folder of the session, like <c>A:\Claude\apps\claude-usage</c> or <c>/mnt/a/Claude/apps/claude-usage</c>; null when not set.</summary>
    public string? ProjectDir => NonBlank(read(ProjectDirVariable));

    /// <summary>The distro of a session under WSL; null when not set.</summary>
    public string? DistroName => NonBlank(read(DistroVariable));

    /// <summary>The path given, or the folder of the session when none was given; null when neither is known.</summary>
    public string? PathOr(string? path) => NonBlank(path) ?? ProjectDir;

    /// <summary>
    /// The environment of this process.
    /// </summary>
    public static SessionEnvironment Process { get; } =
        new(Environment.GetEnvironmentVariable);

    /// <summary>
    /// Trims the value, so "  C:\work " yields C:\work. Empty or whitespace becomes null, which
    /// lets PathOr fall back from a blank path to the session folder.
    /// </summary>
    private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
