/*
 * Result of asking one target about the registration: registered, not registered, or Failed, which
 * also reads as not registered but carries the error line.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

public sealed record ClaudeCodeState(bool IsRegistered, string? Error = null)
{
    public static readonly ClaudeCodeState Registered = new(IsRegistered: true);

    public static readonly ClaudeCodeState NotRegistered = new(IsRegistered: false);

    public static ClaudeCodeState Failed(string error) => new(IsRegistered: false, error);
}
