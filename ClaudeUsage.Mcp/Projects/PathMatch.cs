/*
 * Decides by string prefix whether a path lies at or under a working folder. Both strings first
 * get one trailing separator, so only whole folder names match.
 */
namespace ClaudeUsage.Mcp.Projects;

/// <summary>
/// Whether one folder is another folder itself or a folder under it.
/// </summary>
/// <remarks>
/// The two Windows forms of one folder — `C:\work` and `C:/work` — match one
/// another, without regard to case.
/// </remarks>
internal static class PathMatch
{
    /// <summary>
    /// A Linux folder: one that starts with a slash.
    /// </summary>
    public static bool IsLinux(string path) => path.StartsWith('/');

    /// <summary>
    /// Whether the <paramref name="path"/> is the folder <paramref name="cwd"/>
    /// or any folder under it. Folders of the other family never match.
    /// </summary>
    public static bool IsAtOrUnder(string path, string cwd)
    {
        // Blank input never matches, and neither does a Windows path against a Linux one, or the
        // reverse.
        if (string.IsNullOrWhiteSpace(path)
            || string.IsNullOrWhiteSpace(cwd)
            || IsLinux(path) != IsLinux(cwd))
        {
            return false;
        }

        // Windows has two forms of one folder. Linux has exactly one.
        if (!IsLinux(path))
        {
            // Example: path C:/work/app and cwd C:\work become C:\work\app\ and C:\work\, a match.
            // C:\workshop becomes C:\workshop\, which does not start with C:\work\.
            return WithEndSeparator(path.Replace('/', '\\'), '\\')
                .StartsWith(WithEndSeparator(cwd.Replace('/', '\\'), '\\'), StringComparison.OrdinalIgnoreCase);
        }

        // Linux paths compare with exact case.
        return WithEndSeparator(path, '/')
            .StartsWith(WithEndSeparator(cwd, '/'), StringComparison.Ordinal);
    }

    private static string WithEndSeparator(string path, char separator) => path.TrimEnd(separator) + separator;
}
