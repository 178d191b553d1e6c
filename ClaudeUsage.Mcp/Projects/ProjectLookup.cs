/*
 * Resolves a folder to a project in two stages. First it keeps the working folders of the source's
 * transcript messages that the path is at or under, and takes the project of the newest message
 * among the deepest of them. Only when no such folder exists, and the path is a Windows one, does
 * it look up the project stored under the path's repository key. Require turns a missing path or a
 * null result into an AnswerException.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Data.Entities;
using ClaudeUsage.Ingest;
using ClaudeUsage.Mcp.Answers;
using Microsoft.EntityFrameworkCore;

namespace ClaudeUsage.Mcp.Projects;

/// <summary>
/// Finds the project a folder belongs to, for every tool that asks about the
/// time in one.
///
/// <para>
/// The project is that of the newest transcript message read in the folder or
/// in the nearest folder above it; without such a message, the project under
/// the key of the folder's repository.
/// </para>
///
/// <para>
/// The message says which path and which distro failed.
/// </para>
/// </summary>
internal static class ProjectLookup
{
    /// <summary>
    /// Shown when no path was given and CLAUDE_PROJECT_DIR is not set either.
    /// </summary>
    public static readonly string NoPathMessage = "No project path was given and CLAUDE_PROJECT_DIR is not set. Pass path, the project folder.";

    /// <summary>
    /// The source a folder's messages carry: the distro name of a folder under
    /// WSL, and this word for one of Windows.
    /// </summary>
    public const string WindowsSource = "windows";

    /// <summary>
    /// The distro clause appears only when a distro was given, so a Windows path reads without it.
    /// </summary>
    public static string NoProjectMessage(string path, string? distro) =>
        $"No project is known for the path {path}"
        + (string.IsNullOrEmpty(distro) ? "" : $" in the WSL distribution {distro}")
        + ": no transcript message was read in it or a folder above it, "
        + "and the key of its repository is not in the database.";

    /// <summary>
    /// The project of the <paramref name="path"/>, or an <see cref="AnswerException"/> explaining
    /// why there is none; a null path is answered with <see cref="NoPathMessage"/>.
    /// </summary>
    public static Project Require(UsageDbContext db, string? path, string? distro)
    {
        // Only null is caught here; an empty or blank path goes on to Find.
        if (path is null)
        {
            throw new AnswerException(NoPathMessage);
        }

        return Find(db, path, distro) ?? throw new AnswerException(NoProjectMessage(path, distro));
    }

    /// <summary>
    /// Null when no transcript message of the source read at or above the <paramref name="path"/>
    /// answers for it and no project has the key of its repository.
    /// </summary>
    public static Project? Find(UsageDbContext db, string path, string? distro)
    {
        // A null or empty distro means a Windows folder, matched against messages whose source is windows.
        var source = string.IsNullOrEmpty(distro) ? WindowsSource : distro;

        // The distinct folders are loaded first and filtered in memory, because PathMatch is plain
        // C# code run on each string.
        var cwds = db.TranscriptMessages.AsNoTracking()
            .Where(m => m.Source == source)
            .Select(m => m.Cwd)
            .Distinct()
            .ToList()
            .Where(cwd => PathMatch.IsAtOrUnder(path, cwd))
            .ToList();

        if (cwds.Count > 0)
        {
            // Only the nearest folders are candidates; of their messages the
            // newest decides.
            var deepest = cwds.Max(cwd => cwd.TrimEnd('\\', '/').Length);
            // Depth is the length without trailing separators. Example: for C:\work\app\src with
            // cwds C:\work and C:\work\app, the deepest length is 11, which leaves C:\work\app.
            // C:/work/app and C:\work\app\ would both stay.
            var nearest = cwds.Where(cwd => cwd.TrimEnd('\\', '/').Length == deepest).ToList();

            // First always finds a row, because each folder in nearest came from a message of this
            // source. Equal timestamps fall back to the larger Id.
            return db.TranscriptMessages.AsNoTracking()
                .Where(m => m.Source == source && nearest.Contains(m.Cwd))
                .OrderByDescending(m => m.Timestamp)
                .ThenByDescending(m => m.Id)
                .Select(m => m.Project)
                .First();
        }

        // Otherwise the repository's key. Linux folders are not resolved
        // this way.
        if (PathMatch.IsLinux(path))
        {
            return null;
        }

        // The key comes from ProjectKeyResolver, and SingleOrDefault returns null when no project
        // has it.
        var key = new ProjectKeyResolver().Resolve(path, p => p).Key;
        return db.Projects.AsNoTracking().SingleOrDefault(p => p.Key == key);
    }
}
