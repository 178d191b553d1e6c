/*
 * Holds the four token columns and their total. Sum folds any rows into one set of counts with
 * long accumulators. An empty sequence gives all zeros.
 */
using ClaudeUsage.Data.Entities;

namespace ClaudeUsage.Mcp.Answers;

internal sealed record TokenCounts(
    long Input,
    long Output,
    long CacheWrite,
    long CacheRead)
{
    /// <summary>
    /// Cache reads and writes weigh the same as input and output here.
    /// </summary>
    public long Total => Input + Output + CacheWrite + CacheRead;

    /// <summary>Sums the token columns of whatever rows the caller has already filtered.</summary>
    public static TokenCounts Sum(IEnumerable<TokenRow> rows)
    {
        long input = 0, output = 0, cacheWrite = 0, cacheRead = 0;
        foreach (var row in rows)
        {
            input += row.Input;
            output += row.Output;
            cacheWrite += row.CacheWrite;
            cacheRead += row.CacheRead;
        }

        return new TokenCounts(input, output, cacheWrite, cacheRead);
    }
}
