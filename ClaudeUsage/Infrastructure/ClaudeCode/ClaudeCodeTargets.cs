/*
 * Builds the list of targets. The Windows target comes first when claude is found on PATH,
 * followed by each WSL distribution whose login shell resolves claude, in the order wsl -l -q
 * lists them. Each step is one process run through IProcessRunner, so the runner's timeout bounds
 * each one.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

/// <summary>
/// The places Claude Code can run: Windows, and every installed WSL distribution that has
/// claude on its PATH.
/// </summary>
public sealed class ClaudeCodeTargets
{
    private readonly IProcessRunner runner;

    private readonly IExecutableLocator locator;

    public ClaudeCodeTargets(IProcessRunner runner, IExecutableLocator locator)
    {
        this.runner = runner;
        this.locator = locator;
    }

    public async Task<IReadOnlyList<ClaudeCodeTarget>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        List<ClaudeCodeTarget> targets = [];

        if (this.locator.Find(ClaudeCodeCommands.ClaudeProgram) is { } native)
        {
            targets.Add(ClaudeCodeTarget.Windows(native));
        }

        ProcessResult distributions =
            await this.runner.RunAsync(ClaudeCodeCommands.ListDistributions(), cancellationToken)
                .ConfigureAwait(false);

        // When wsl.exe is missing, times out or exits nonzero, WSL is skipped and only the Windows
        // target, if found, is returned.
        if (!distributions.Succeeded)
        {
            return targets;
        }

        IReadOnlyList<string> names = ParseDistributions(distributions.StdOut);

        // The probes run concurrently, and Task.WhenAll returns results in the order of names, so
        // hasClaude[i] belongs to names[i].
        bool[] hasClaude = await Task.WhenAll(names.Select(async name =>
        {
            ProcessResult result =
                await this.runner.RunAsync(ClaudeCodeCommands.FindClaude(name), cancellationToken)
                    .ConfigureAwait(false);

            return result.Succeeded;
        })).ConfigureAwait(false);

        for (int index = 0; index < names.Count; index++)
        {
            if (hasClaude[index])
            {
                targets.Add(ClaudeCodeTarget.Wsl(names[index]));
            }
        }

        return targets;
    }

    /// <summary>
    /// One non-empty name per line, trimmed, duplicates removed.
    /// </summary>
    public static IReadOnlyList<string> ParseDistributions(string output)
    {
        // Trim also drops the '\r' of CRLF lines. E.g. "Ubuntu\r\n\r\nubuntu\r\nDebian" gives
        // ["Ubuntu", "Debian"]; of names that differ only in case, the first spelling is kept.
        return output.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
