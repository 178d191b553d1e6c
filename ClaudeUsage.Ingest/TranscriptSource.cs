/*
 * Describes one transcript root and maps absolute Linux paths recorded inside a WSL distribution
 * to Windows paths: /mnt/<letter> mounts become drive paths, and any other absolute path becomes a
 * UNC path under the distribution.
 */
namespace ClaudeUsage.Ingest;


/// <summary>
/// Where one machine's transcripts live, and how the paths recorded in them read from
/// this OS.
/// </summary>
/// <remarks>
/// Built on the machine that stored them, a transcript records that machine's paths —
/// a WSL turn runs the <c>linux</c> build, so its transcript records the Linux paths.
/// <see cref="Distribution"/> names the WSL distribution the paths are inside, or
/// <see langword="null"/> when they are this OS's own.
/// </remarks>
public sealed record TranscriptSource(string Name, string ProjectsRoot, string? Distribution)
{
    private const string WslUncRoot = @"\\wsl.localhost";

    /// <summary>
    /// Maps a recorded path into one this OS can open. A path the OS already reads — a
    /// Windows path, or one Docker Desktop records inside its own VM — is returned
    /// unchanged.
    /// </summary>
    public string MapCwd(string cwd)
    {
        // Sources with no distribution, and any path not starting with '/', such as a Windows or
        // relative path, pass through unchanged.
        if (Distribution is null || !cwd.StartsWith('/'))
        {
            return cwd;
        }
        if (IsDriveMount(cwd))
        {
            // Example: "/mnt/c/src/app" gives "C:\src\app". For "/mnt/d", Min(7, 6) is 6, so the
            // slice is empty and the result is "D:\".
            return $"{char.ToUpperInvariant(cwd[5])}:\\{cwd[Math.Min(7, cwd.Length)..].Replace('/', '\\')}";
        }
        return WslUncRoot + @"\" + Distribution + cwd.Replace('/', '\\');
    }

    /// <summary>
    /// The letter must be ASCII and be followed by '/' or end the string, so "/mnt/cd/x" takes the
    /// UNC route instead.
    /// </summary>
    private static bool IsDriveMount(string cwd)
        => cwd is ['/', 'm', 'n', 't', '/', var drive, '/', ..] && char.IsAsciiLetter(drive)
            || cwd is ['/', 'm', 'n', 't', '/', var onlyDrive] && char.IsAsciiLetter(onlyDrive);
}
