/*
 * Runs the commands from ClaudeCodeCommands through the injected IProcessRunner and turns their
 * results into a ClaudeCodeState. RegisterAsync and UnregisterAsync both end by running mcp get
 * again through ReadStateAsync. The state they return is therefore what claude reports afterwards,
 * not what the change command claimed.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

/// <summary>
/// Asks and changes whether <c>claude-usage</c> is registered with one target.
/// </summary>
public sealed class ClaudeCodeRegistrar
{
    private readonly IProcessRunner runner;

    public ClaudeCodeRegistrar(IProcessRunner runner)
    {
        this.runner = runner;
    }

    public async Task<ClaudeCodeState> ReadStateAsync(
        ClaudeCodeTarget target, CancellationToken cancellationToken = default)
    {
        ProcessResult result =
            await this.runner.RunAsync(ClaudeCodeCommands.Get(target), cancellationToken)
                .ConfigureAwait(false);

        // A process that did not start or timed out yields Failed. Any finished run counts as an
        // answer, so every nonzero exit of mcp get is read as NotRegistered.
        if (!result.Completed)
        {
            return ClaudeCodeState.Failed(result.ErrorLine);
        }

        return result.ExitCode == 0 ? ClaudeCodeState.Registered : ClaudeCodeState.NotRegistered;
    }

    /// <summary>
    /// Replaces a registration that points at another location. The remove is not checked:
    /// removing a name that is not registered fails, and then the add says what is wrong.
    /// </summary>
    public async Task<ClaudeCodeState> RegisterAsync(
        ClaudeCodeTarget target, string serverPath, CancellationToken cancellationToken = default)
    {
        ProcessCall add;

        try
        {
            // The add command is built before anything runs, so a path that ToWslPath rejects
            // returns Failed without removing the existing registration.
            add = ClaudeCodeCommands.Add(target, serverPath);
        }
        catch (ArgumentException exception)
        {
            return ClaudeCodeState.Failed(exception.Message);
        }

        await this.runner.RunAsync(ClaudeCodeCommands.Remove(target), cancellationToken)
            .ConfigureAwait(false);

        ProcessResult result = await this.runner.RunAsync(add, cancellationToken).ConfigureAwait(false);

        // On failure the error comes from the add; the remove before it may already have deleted
        // the old entry.
        if (!result.Succeeded)
        {
            return ClaudeCodeState.Failed(result.ErrorLine);
        }

        return await this.ReadStateAsync(target, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ClaudeCodeState> UnregisterAsync(
        ClaudeCodeTarget target, CancellationToken cancellationToken = default)
    {
        ProcessResult removed =
            await this.runner.RunAsync(ClaudeCodeCommands.Remove(target), cancellationToken)
                .ConfigureAwait(false);

        ClaudeCodeState state = await this.ReadStateAsync(target, cancellationToken).ConfigureAwait(false);

        // A failed remove is reported only while the server is still registered. Removing a name
        // that was never there fails but leaves NotRegistered, which is the wanted outcome. A
        // Failed state from the get is passed through unchanged.
        return state.IsRegistered && !removed.Succeeded
            ? ClaudeCodeState.Failed(removed.ErrorLine)
            : state;
    }
}
