/*
 * Produces a lowercase hex SHA-256 of a response body after stripping fractional seconds from each
 * quoted resets_at value, so bodies differing only there hash alike. Every other character,
 * whitespace included, is hashed unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ClaudeUsage.Data;

/// <summary>
/// Hashes a response body so that copies differing only in <c>resets_at</c> fraction digits share a hash.
/// </summary>
public static partial class UsageBodyHash
{
    /// <summary>
    /// Matches a <c>resets_at</c> instant with fractional seconds, including the JSON's own spacing.
    /// The fraction is dropped; the head and the offset are copied back.
    /// </summary>
    [GeneratedRegex(
        @"(?<head>(?<!\\)""resets_at""[ \t\r\n]*:[ \t\r\n]*""[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2})\.[0-9]+(?<offset>Z|[+-][0-9]{2}(?::?[0-9]{2})?)?""",
        RegexOptions.CultureInvariant)]
    private static partial Regex ResetsAtFraction();

    public static string Compute(string body)
    {
        // The result is always 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(TruncateResetsAt(body))));
    }

    /// <summary>
    /// For example, a value ending "T10:00:00.123456+00:00" becomes "T10:00:00+00:00". A value with
    /// no offset ends at the seconds, and one without a fraction does not match, so it is left
    /// unchanged.
    /// </summary>
    private static string TruncateResetsAt(string body)
        => ResetsAtFraction().Replace(body, "${head}${offset}\"");
}
