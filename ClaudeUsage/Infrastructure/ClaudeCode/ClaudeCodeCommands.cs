/*
 * Builds every ProcessCall the tool sends to claude and wsl.exe, without running any of them. A
 * target with a Distribution gets its claude command folded into one string, which a bash login
 * shell runs inside that distribution. A Windows target calls its claude path directly with a
 * separate argument list. Add is the only command that carries a value from the caller, the server
 * path, which for WSL is rewritten to its /mnt form and single-quoted before it is joined into the
 * shell string.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

/// <summary>
/// The only place that knows the <c>claude mcp</c> interface. Everything else talks about the
/// server in <c>ClaudeCodeRegistrar</c>.
/// </summary>
public static class ClaudeCodeCommands
{
    public const string ServerName = "claude-usage";
    public const string ClaudeProgram = "claude";
    public const string WslProgram = "wsl.exe";

    /// <summary>
    /// Hand the project directory and distro from WSL to the Windows server it starts (/w), the
    /// folder unchanged in its /mnt form.
    /// </summary>
    public const string WslEnv = "CLAUDE_PROJECT_DIR/w:WSL_DISTRO_NAME/w";

    /// <summary>
    /// "-q" is what makes the output a list of names: plain "wsl -l" writes UTF-16 with entries
    /// decorated and marked by tabs, which no UTF-8 reader can parse.
    /// </summary>
    public static ProcessCall ListDistributions() => new(WslProgram, [ "-l", "-q" ]);

    /// <summary>
    /// command -v exits 0 only when the login shell can resolve claude, and ClaudeCodeTargets reads
    /// that as claude being installed in this distribution.
    /// </summary>
    public static ProcessCall FindClaude(string distribution) =>
        InWsl(distribution, "command -v claude");

    public static ProcessCall Get(ClaudeCodeTarget target)
    {
        return Claude(target, [ "mcp", "get", ServerName ]);
    }

    public static ProcessCall Remove(ClaudeCodeTarget target)
    {
        return Claude(target, [ "mcp", "remove", "--scope", "user", ServerName ]);
    }

    public static ProcessCall Add(ClaudeCodeTarget target, string serverPath)
    {
        // Everything after "--" is the command claude will start for the server, not options for
        // mcp add.
        string[] add = [ "mcp", "add", "--scope", "user", ServerName, "--" ];

        // Inside WSL the Windows exe is started through env so that WSLENV is set for it. The path
        // must be a WSL path and must be quoted, because Claude joins all words into one bash
        // string; e.g. C:\Program Files\x.exe becomes '/mnt/c/Program Files/x.exe'.
        if (target.Distribution is not null)
        {
            return Claude(target, [ .. add, "env", "WSLENV=" + WslEnv, BashQuote(ToWslPath(serverPath)) ]);
        }

        return Claude(target, [ .. add, serverPath ]);
    }

    /// <summary>Rewrites a Windows path in the shape WSL mounts it.</summary>
    public static string ToWslPath(string windowsPath)
    {
        // Only drive-letter paths with a separator after the colon are accepted. "C:" (too short),
        // "C:foo" (drive-relative) and UNC paths throw ArgumentException, which RegisterAsync
        // turns into a Failed state.
        if (windowsPath.Length < 3
            || !char.IsAsciiLetter(windowsPath[0])
            || windowsPath[1] is not (':'))
        {
            throw new ArgumentException(
                $"Kein Pfad auf einem Laufwerk: {windowsPath}", nameof(windowsPath));
        }

        if (windowsPath[2] is not ('/' or '\\'))
        {
            throw new ArgumentException(
                $"Kein Pfad auf einem Laufwerk: {windowsPath}", nameof(windowsPath));
        }

        // E.g. "D:\Tools\srv\" gives drive d and rest "Tools/srv", so "/mnt/d/Tools/srv"; "D:\"
        // leaves rest empty and gives "/mnt/d".
        char drive = char.ToLowerInvariant(windowsPath[0]);
        string rest = windowsPath[3..].Replace('\\', '/').TrimEnd('/');

        return rest.Length == 0 ? $"/mnt/{drive}" : $"/mnt/{drive}/{rest}";
    }

    /// <summary>
    /// Single-quotes a POSIX word, gluing an embedded quote as <c>'\''</c>.
    /// </summary>
    public static string BashQuote(string value)
    {
        // E.g. it's becomes 'it'\''s': the quote is closed, an escaped quote follows, and the
        // quote is reopened.
        return $"'{value.Replace("'", @"'\''")}'";
    }

    private static ProcessCall Claude(ClaudeCodeTarget target, string[] arguments)
    {
        // Arguments are joined with plain spaces, so only words without spaces or shell characters
        // may arrive here unquoted; Add quotes its one variable word itself. The Windows branch
        // relies on Windows() having set ClaudePath.
        return target.Distribution is { } distribution
            ? InWsl(distribution, string.Join(' ', new[] { ClaudeProgram }.Concat(arguments)))
            : new ProcessCall(target.ClaudePath!, arguments);
    }

    /// <summary>
    /// A login shell: claude is usually installed where the shell profile puts it.
    /// </summary>
    private static ProcessCall InWsl(string distribution, string command)
    {
        return new ProcessCall(WslProgram, [ "-d", distribution, "-e", "bash", "-lc", command ]);
    }
}
