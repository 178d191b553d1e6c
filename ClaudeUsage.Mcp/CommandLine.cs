/*
 * Dispatches the command-line arguments to one of the three queries and prints the serialized
 * answer. Run matches the leading words, hands the remaining options to the matching argument
 * parser, and sends a parse failure to BadOptions. Print runs the query and turns its result or an
 * AnswerException into stdout or stderr text and an exit code.
 */
using ClaudeUsage.Mcp.Answers;
using ClaudeUsage.Mcp.Arguments;
using ClaudeUsage.Mcp.Projects;
using ClaudeUsage.Mcp.Queries;

namespace ClaudeUsage.Mcp;

/// <summary>
/// ClaudeUsage.Mcp.exe with arguments: the answers the read-only tools give, for everything but
/// an MCP host. What was asked is printed as JSON on standard output; when it cannot be
/// answered, the reason is written on standard error instead, so a pipe or a script gets the
/// value or nothing. "usage" is the weekly usage, "tokens" what a project used.
/// </summary>
internal sealed class CommandLine
{
    // 0: the answer was printed; 1: the query could not be answered and the reason went to
    // standard error; 2: the arguments were not understood.
    public const int Ok = 0;
    public const int AnswerError = 1;
    public const int UsageError = 2;

    public const string UsageLine =
        "Usage: ClaudeUsage.Mcp.exe [usage | tokens --since <time> [--until <time>] [--path <dir>] " +
        "| work list [--path <dir>] [--since <time>]]  (no arguments: MCP server on stdio)";

    private readonly UsageQuery _usage;
    private readonly TokenQuery _tokens;
    private readonly WorkQuery _work;
    private readonly SessionEnvironment _session;
    private readonly TimeZoneInfo _zone;
    private readonly TextWriter _stdout;
    private readonly TextWriter _stderr;

    public CommandLine(UsageQuery usage, TokenQuery tokens, WorkQuery work, SessionEnvironment session,
        TimeZoneInfo zone, TextWriter stdout, TextWriter stderr)
    {
        _usage = usage;
        _tokens = tokens;
        _work = work;
        _session = session;
        _zone = zone;
        _stdout = stdout;
        _stderr = stderr;
    }

    public int Run(IReadOnlyList<string> args)
    {
        // The list pattern matches exactly one element, so "usage" followed by anything else falls
        // through to the usage line.
        if (args is ["usage"])
            return Print(_usage.Run);

        // Every word after "tokens" is an option for the parser, so "tokens --since 09:00" passes
        // ["--since", "09:00"].
        if (args is ["tokens", ..])
            return Tokens(args.Skip(1).ToList());

        // "work list" is two words, so two are skipped before the options.
        if (args is ["work", "list", ..])
            return WorkList(args.Skip(2).ToList());

        // Reached for no recognised verb, including an unknown word or "usage" with extra words.
        _stderr.WriteLine(UsageLine);
        return UsageError;
    }

    private int Tokens(IReadOnlyList<string> options)
    {
        // A null result means the options were rejected, and error is then expected to hold the
        // reason.
        var parsed = TokensArguments.Parse(options, _zone, out var error);
        if (parsed is null)
            return BadOptions(error!);

        // The query is wrapped in a lambda so that it runs inside Print's try block.
        return Print(() => _tokens.Run(_session.PathOr(parsed.Path), _session.DistroName,
            parsed.Since, parsed.Until));
    }

    private int WorkList(IReadOnlyList<string> options)
    {
        var parsed = WorkListArguments.Parse(options, _zone, out var error);
        if (parsed is null)
            return BadOptions(error!);

        return Print(() => _work.List(_session.PathOr(parsed.Path), _session.DistroName, parsed.Since));
    }

    private int BadOptions(string error)
    {
        _stderr.WriteLine(error);
        _stderr.WriteLine(UsageLine);
        return UsageError;
    }

    /// <summary>
    /// The query's answer, serialized, or the reason it could not be asked about. A pipe or a
    /// script gets the value or nothing and a non-zero exit.
    /// </summary>
    private int Print<T>(Func<T> answer)
    {
        try
        {
            // answer() runs before anything is written, so a failing query leaves standard output
            // empty. Exceptions other than AnswerException are not caught here and propagate out
            // of Run.
            _stdout.WriteLine(AnswerJson.Serialize(answer()));
            return Ok;
        }
        catch (AnswerException error)
        {
            _stderr.WriteLine(error.Message);
            return AnswerError;
        }
    }
}
