/*
 * Maps a working directory to a ProjectKey by walking up to the nearest .git entry, following a
 * .git file's gitdir and commondir to the shared repository folder, and reading that folder's
 * config for the origin url. RemoteUrl.Normalise turns the url into the key, so scp-style and
 * URL-style spellings of one remote agree. Results are memoised per cwd and mapPath until
 * ClearCache runs.
 */
using System.Collections.Concurrent;

namespace ClaudeUsage.Ingest;

/// A worktree or nested directory under a real remote is deliberately one
/// project. Paths with no remote - scratch work, plain repositories, anything
/// long gone from disk - live with their own key.
///
/// No file here is opened for write and no git subprocess is spawned.
public sealed class ProjectKeyResolver
{
    /// <summary>
    /// Cached keys are otherwise reused indefinitely, even after the repository changes on disk.
    /// </summary>
    public void ClearCache() => _cache.Clear();

    /// <summary>
    /// Keyed on the path ignoring case plus the delegate, so one path resolved with two different
    /// mappers gives two entries.
    /// </summary>
    private readonly ConcurrentDictionary<(string, Func<string, string>), ProjectKey> _cache
        = new(CacheKeyComparer.Instance);

    /// mapPath carries a .git file's absolute /mnt/... gitdir: pointer into its
    /// Windows spelling.
    public ProjectKey Resolve(string cwdOnWindows, Func<string, string> mapPath) =>
        _cache.GetOrAdd((cwdOnWindows, mapPath), key => ResolveUncached(key.Item1, key.Item2));

    private static ProjectKey ResolveUncached(string cwd, Func<string, string> mapPath)
    {
        // GetDirectoryName returns null at the root, which ends the walk; the first directory with
        // a .git entry decides the key.
        for (var dir = cwd; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            if (ConfigFolder(dir, mapPath) is not { } git) continue;
            return Create(OriginUrl(Path.Combine(git, "config")) is { } url
                ? RemoteUrl.Normalise(url)
                : Path.TrimEndingDirectorySeparator(dir));
        }

        // No .git anywhere above, so the untrimmed cwd is the key.
        return Create(cwd);
    }

    /// The folder whose config holds this working copy's remotes. A .git FILE
    /// is every checkout past the first - worktrees, submodules - and must be
    /// followed, or a dozen directories that share one remote come back as a
    /// dozen remoteless projects.
    private static string? ConfigFolder(string dir, Func<string, string> mapPath)
    {
        var dotGit = Path.Combine(dir, ".git");
        if (Directory.Exists(dotGit)) return dotGit;
        if (!File.Exists(dotGit)) return null;

        var link = File.ReadLines(dotGit).FirstOrDefault(l => l.StartsWith("gitdir:", StringComparison.Ordinal));
        // The config path under a .git file does not exist, so the directory becomes the key.
        if (link is null) return dotGit;

        var target = link["gitdir:".Length..].Trim();
        // Relative targets are resolved against dir below.
        if (target.StartsWith('/')) target = mapPath(target);

        var folder = Path.GetFullPath(Path.Combine(dir, target));
        var common = Path.Combine(folder, "commondir");

        // Example: folder C:\r\.git\worktrees\w with commondir ../.. gives C:\r\.git.
        return File.Exists(common)
            ? Path.GetFullPath(Path.Combine(folder, File.ReadAllText(common).Trim()))
            : folder;
    }

    private static string? OriginUrl(string configPath)
    {
        if (!File.Exists(configPath)) return null;

        var inOrigin = false;
        foreach (var raw in File.ReadLines(configPath))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Every header resets the flag, so only keys under the exact origin section,
                // matched ignoring case, are read.
                inOrigin = line.Equals(@"[remote ""origin""]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inOrigin) continue;
            var i = line.IndexOf('=');
            if (i < 0 || !line[..i].Trim().Equals("url", StringComparison.OrdinalIgnoreCase)) continue;
            var value = line[(i + 1)..].Trim();
            // The first url key wins; surrounding quotes are removed, e.g. "git@h:o/r" gives
            // git@h:o/r.
            return value.Length >= 2 && value[0] is '"' && value[^1] is '"'
                ? value[1..^1]
                : value;
        }

        return null;
    }

    /// <summary>
    /// DisplayName is the last non-empty segment, e.g. host.example/org/repo gives repo; a key made
    /// only of separators is its own display name.
    /// </summary>
    private static ProjectKey Create(string key) =>
        new(key, key.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries) is [.., { } last] ? last : key);

    private sealed class CacheKeyComparer : IEqualityComparer<(string, Func<string, string>)>
    {
        public static readonly CacheKeyComparer Instance = new();

        public bool Equals((string, Func<string, string>) x, (string, Func<string, string>) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.Item1, y.Item1) && Equals(x.Item2, y.Item2);

        public int GetHashCode((string, Func<string, string>) key) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(key.Item1), key.Item2);
    }
}

public static class RemoteUrl
{
    public static string Normalise(string url)
    {
        var s = url.Trim();

        string host, path;
        int scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            s = s[(scheme + 3)..];
            int slash = s.IndexOf('/');
            host = slash < 0 ? s : s[..slash];
            path = slash < 0 ? "" : s[(slash + 1)..];
            // User info and port are not part of the identity.
            host = host[(host.LastIndexOf('@') + 1)..];
            int port = host.LastIndexOf(':');
            if (port >= 0) host = host[..port];
        }
        else
        {
            // scp shorthand, git@host:org/repo: the colon is the authority
            // divider, provided the host segment cannot itself be a drive.
            int at = s.IndexOf('@');
            int colon = s.IndexOf(':');
            int slash = s.IndexOf('/');
            if (colon > 1 && (slash < 0 || colon < slash))
            {
                host = s[(at >= 0 && at < colon ? at + 1 : 0)..colon];
                path = s[(colon + 1)..];
            }
            else
            {
                host = "";
                path = s;
            }
        }

        var full = (host.Length > 0 ? host + "/" + path.TrimStart('/') : path).TrimEnd('/');
        // The .git suffix is dropped and the result lowercased, so remotes differing only in those
        // share one key.
        if (full.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            full = full[..^4].TrimEnd('/');
        return full.ToLowerInvariant();
    }
}
