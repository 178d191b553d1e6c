/*
 * Finds a program on the PATH; ExecutableLocator is the real one.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

public interface IExecutableLocator
{
    string? Find(string name);
}
