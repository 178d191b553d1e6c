/*
 * What a usage view shows: nothing yet, no signed-in session, or the figures.
 */
namespace ClaudeUsage.Infrastructure.Claude;

public enum UsageDisplayMode
{
    WaitingForData,
    NoSession,
    Data,
}
