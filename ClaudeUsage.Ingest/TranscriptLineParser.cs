/*
 * Parses one JSONL transcript line with System.Text.Json. It yields a message only for an object
 * whose type is "assistant" and whose message holds a usage object, and it excludes the synthetic
 * model. Missing or mistyped fields never fail the parse: strings fall back to empty or null,
 * counts to 0, and the timestamp to its default. Malformed JSON returns false instead of throwing.
 */
namespace ClaudeUsage.Ingest;

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

/// <summary>Turns one line of a transcript into the request it records, if it records one.</summary>
/// <remarks>
/// Only an assistant entry with usage does — every other entry in a transcript does not
/// record a request. Entries are not billable when the model is the <c>&lt;synthetic&gt;</c>
/// placeholder Claude Code writes for messages it did not send.
/// </remarks>
public static class TranscriptLineParser
{
    private const string SyntheticModel = "<synthetic>";

    public static bool TryParse(string line, [NotNullWhen(true)] out ParsedMessage? message)
    {
        message = null;

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            return false;
        }

        // The document holds pooled memory, so it is disposed once every field has been copied out
        // into plain values.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || String(root, "type") != "assistant"
                || Object(root, "message") is not { } msg
                || Object(msg, "usage") is not { } usage)
            {
                return false;
            }

            var model = String(msg, "model");
            if (model == SyntheticModel)
            {
                return false;
            }

            // The 5m and 1h counts stay null when there is no cache_creation object, so "not
            // reported" stays distinct from 0, unlike the other counts.
            long? cache5m = null, cache1h = null;
            if (Object(usage, "cache_creation") is { } cacheCreation)
            {
                cache5m = Number(cacheCreation, "ephemeral_5m_input_tokens");
                cache1h = Number(cacheCreation, "ephemeral_1h_input_tokens");
            }

            // isSidechain is true only for a JSON true, not for a string. The final argument is
            // true when stop_reason is present with any non-null value, and false when it is
            // missing or null.
            message = new ParsedMessage(
                String(msg, "id"),
                String(root, "requestId"),
                String(root, "sessionId"),
                Time(root, "timestamp"),
                String(root, "cwd"),
                String(root, "gitBranch"),
                model,
                root.TryGetProperty("isSidechain", out var isSidechain)
                    && isSidechain.ValueKind == JsonValueKind.True,
                Number(usage, "input_tokens"),
                Number(usage, "output_tokens"),
                Number(usage, "cache_creation_input_tokens"),
                cache5m,
                cache1h,
                Number(usage, "cache_read_input_tokens"),
                NullableString(usage, "speed"),
                NullableString(usage, "service_tier"),
                msg.TryGetProperty("stop_reason", out var stopReason)
                    && stopReason.ValueKind != JsonValueKind.Null);
            return true;
        }
    }

    /// <summary>
    /// A property present but holding null or a non-object, such as "usage": null, counts as
    /// absent.
    /// </summary>
    private static JsonElement? Object(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : null;

    private static string String(JsonElement parent, string name)
        => NullableString(parent, name) ?? "";

    private static string? NullableString(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A value that is not a JSON number, is fractional (1.5), or lies beyond the long range makes
    /// TryGetInt64 fail or be skipped, so it reads as 0.
    /// </summary>
    private static long Number(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var number)
                ? number
                : 0;

    /// <summary>
    /// A missing or non-string value reaches TryParse as null and gives default. A timestamp
    /// without an offset is taken as UTC by AssumeUniversal.
    /// </summary>
    private static DateTimeOffset Time(JsonElement parent, string name)
        => DateTimeOffset.TryParse(
            NullableString(parent, name),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var value)
            ? value
            : default;
}
