/*
 * Immutable description of one program invocation, compared by file name and by the contents of
 * its arguments.
 */
namespace ClaudeUsage.Infrastructure.ClaudeCode;

/// <summary>
/// A program and its arguments. Always an argument list, never one command line: a path may
/// carry spaces, and nothing here splits strings.
/// </summary>
public sealed record ProcessCall(string FileName, IReadOnlyList<string> Arguments)
{
    /// <summary>
    /// A readable form only — never executed.
    /// </summary>
    public override string ToString()
    {
        return string.Join(' ', new[] { this.FileName }.Concat(this.Arguments)
            .Select(argument => argument.Contains(' ') ? $"\"{argument}\"" : argument));
    }

    public bool Equals(ProcessCall? other)
    {
        // The record's generated equality would compare Arguments by reference; this compares them
        // element by element.
        return other is not null
            && this.FileName == other.FileName
            && this.Arguments.SequenceEqual(other.Arguments);
    }

    public override int GetHashCode()
    {
        // Hashing only the count stays consistent with Equals, because equal sequences always have
        // the same count.
        return HashCode.Combine(this.FileName, this.Arguments.Count);
    }
}
