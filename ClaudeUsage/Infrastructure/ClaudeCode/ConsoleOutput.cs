/*
 * Turns the raw bytes from ProcessRunner into text. It chooses UTF-16 or UTF-8 by inspecting the
 * bytes, then removes NUL characters and a leading byte-order mark.
 */
using System.Text;

namespace ClaudeUsage.Infrastructure.ClaudeCode;

/// <summary>
/// Reads the output of a console program: UTF-8, or UTF-16 as <c>wsl.exe</c> writes the
/// distribution list.
/// </summary>
public static class ConsoleOutput
{
    public static string Decode(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return string.Empty;
        }

        string text = LooksLikeUtf16(bytes) ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);

        // Encoding.Unicode keeps a byte-order mark as U+FEFF in the decoded string, hence the
        // TrimStart.
        return text.Replace("\0", string.Empty).TrimStart('\uFEFF');
    }

    /// <summary>
    /// A byte-order mark, or every second byte being zero in a text that should be ASCII.
    /// </summary>
    private static bool LooksLikeUtf16(byte[] bytes)
    {
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            return true;
        }

        if (bytes.Length < 2)
        {
            return false;
        }

        // Counts the zero bytes at odd positions, which are the high bytes of little-endian ASCII.
        // E.g. "ab\r\n" in UTF-16 is 8 bytes: pairs 4, zeroes 4, and 8 > 4, so UTF-16; UTF-8 "ab"
        // has pairs 1 and zeroes 0, so UTF-8.
        int pairs = bytes.Length / 2;
        int zeroes = 0;

        for (int index = 1; index < bytes.Length; index += 2)
        {
            if (bytes[index] == 0)
            {
                zeroes++;
            }
        }

        return zeroes * 2 > pairs;
    }
}
