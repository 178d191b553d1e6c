/*
 * Outcome of one process run; Completed is false when the process did not start or was stopped by
 * the timeout.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr, bool Completed = true)
{
    public static ProcessResult NotCompleted(string reason)
    {
        // The reason goes into StdErr so that ErrorLine reports it.
        return new(ExitCode: -1, StdOut: string.Empty, StdErr: reason, Completed: false);
    }

    public bool Succeeded => this.Completed && this.ExitCode == 0;

    /// <summary>
    /// The first line of stderr, else of stdout, else the exit code.
    /// </summary>
    public string ErrorLine => FirstLine(this.StdErr) ?? FirstLine(this.StdOut) ?? $"Exitcode {this.ExitCode}";

    private static string? FirstLine(string text)
    {
        // Returns null when every line is blank. E.g. StdErr "" and StdOut "\r\n  denied\r\n" give
        // ErrorLine "denied".
        return text.Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.Length > 0);
    }
}
