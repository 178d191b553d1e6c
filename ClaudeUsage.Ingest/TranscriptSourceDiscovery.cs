/*
 * Builds the list of sources. The first is the Windows profile's .claude\projects, if it exists.
 * Then, for each running WSL distribution not named docker-desktop*, there is one source per home
 * directory under uncRoot\<distribution>\home that contains .claude\projects. A distribution whose
 * directories cannot be listed is logged and skipped. Files supplies the ingestor with every
 * .jsonl file under a source, at any depth.
 */
namespace ClaudeUsage.Ingest;

using System.IO;
using Microsoft.Extensions.Logging;

/// <summary>Finds the machines whose transcripts this one can read.</summary>
/// <remarks>
/// <para>
/// The only filesystem route to a WSL distribution is its UNC path under
/// <c>\\wsl.localhost</c>, which opens only while the distribution is running (so
/// everything read through it is live), and Docker Desktop registers a <c>docker-desktop</c>
/// distribution which belongs to Docker Desktop — there is no general documented menu of
/// which distributions are wrappers, so the running ones are enumerated and the
/// <c>docker-desktop*</c> ones skipped.
/// </para>
/// <para>
/// A distribution is probed for transcripts under every home directory rather than only
/// the one of the user running the client, since a wrapper can run as any user.
/// </para>
/// </remarks>
public sealed class TranscriptSourceDiscovery(
    IWslDistributions wsl,
    string userProfile,
    string uncRoot,
    ILogger<TranscriptSourceDiscovery> logger)
{
    public const string WindowsSourceName = "windows";

    /// <summary>
    /// The Windows-side source, then one per running WSL distribution which has
    /// transcripts, in the order the distributions are running.
    /// </summary>
    public IReadOnlyList<TranscriptSource> Discover()
    {
        var sources = new List<TranscriptSource>();

        // The one source which does not depend on any of the rest: a WSL enumeration
        // which fails must not make the Windows client ingest nothing.
        var windowsRoot = ProjectsRoot(userProfile);
        if (Directory.Exists(windowsRoot))
        {
            sources.Add(new TranscriptSource(WindowsSourceName, windowsRoot, Distribution: null));
        }

        foreach (var distribution in wsl.Running())
        {
            // The match is case-insensitive and on the prefix, so "docker-desktop-data" is skipped
            // as well.
            if (distribution.StartsWith("docker-desktop", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            try
            {
                // Paths here are built from the injected uncRoot, while MapCwd always builds on
                // \\wsl.localhost.
                var homes = Path.Combine(uncRoot, distribution, "home");
                if (!Directory.Exists(homes))
                {
                    continue;
                }
                foreach (var home in Directory.EnumerateDirectories(homes))
                {
                    var root = ProjectsRoot(home);
                    if (Directory.Exists(root))
                    {
                        // Several homes in one distribution give several sources with the same
                        // Name, and the ingestor begins a separate run for each of them.
                        sources.Add(new TranscriptSource(distribution, root, distribution));
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Sources already added for this distribution before the error stay in the list.
                logger.LogWarning(e, "Could not list the transcripts of WSL distribution {Distribution}", distribution);
            }
        }
        return sources;
    }

    private static string ProjectsRoot(string home) => Path.Combine(home, ".claude", "projects");

    /// <summary>Every transcript under <paramref name="source"/>, whichever project it is in.</summary>
    /// <remarks>
    /// Claude Code also writes sub-agent transcripts somewhere under the project, so the
    /// files lie below the project directory at any depth — and inaccessible ones are
    /// tolerated, so one unreadable directory cannot keep the rest out of the listing.
    /// </remarks>
    public static IEnumerable<string> Files(TranscriptSource source) =>
        Directory.EnumerateFiles(source.ProjectsRoot, "*.jsonl", Recursive);

    /// <summary>
    /// IgnoreInaccessible skips directories that raise access errors instead of ending the
    /// enumeration, and RecurseSubdirectories reaches files at any depth.
    /// </summary>
    private static readonly EnumerationOptions Recursive = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
    };
}
