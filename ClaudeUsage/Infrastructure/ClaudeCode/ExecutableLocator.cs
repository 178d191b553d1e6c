/*
 * Searches PATH the way the Windows shell resolves a bare command name. It tries each directory in
 * order and, within each directory, each PATHEXT extension in order, returning the first file that
 * exists or null. The public Find reads the environment and the real file system, while the static
 * overload takes them as arguments.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

/// <summary>
/// Finds an executable on PATH. <c>File.Exists</c> does not add an extension, so the
/// extensions must be tried or nothing is ever found.
/// </summary>
public sealed class ExecutableLocator : IExecutableLocator
{
    private const string DefaultPathExt = ".COM;.EXE;.BAT;.CMD";

    public string? Find(string name)
    {
        return Find(
            name,
            Environment.GetEnvironmentVariable("PATH") ?? string.Empty,
            Environment.GetEnvironmentVariable("PATHEXT"),
            File.Exists);
    }

    public static string? Find(
        string name, string path, string? pathExt, Func<string, bool> fileExists)
    {
        // An unset or blank PATHEXT falls back to DefaultPathExt.
        string[] extensions = (string.IsNullOrWhiteSpace(pathExt) ? DefaultPathExt : pathExt)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (string raw in path.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // PATH entries may be quoted; an entry that holds only quotes is skipped.
            string directory = raw.Trim('"');

            if (directory.Length == 0)
            {
                continue;
            }

            foreach (string extension in extensions)
            {
                // The bare name is never tried. E.g. PATH "C:\a;\"C:\b\"" with PATHEXT ".EXE;.CMD"
                // checks C:\a\claude.exe, C:\a\claude.cmd, C:\b\claude.exe and then
                // C:\b\claude.cmd.
                string candidate = Path.Combine(directory, name + extension.ToLowerInvariant());

                if (fileExists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }
}
