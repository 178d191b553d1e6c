/*
 * Runs one process call to its result; ProcessRunner is the real one.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(ProcessCall call, CancellationToken cancellationToken = default);
}
