/*
 * Returns the complete lines appended after a byte offset, restarting at zero when the file has
 * shrunk below it, plus the offset to pass next time.
 */
namespace ClaudeUsage.Ingest;

public static class TranscriptFileReader
{
    public static (IReadOnlyList<string> Lines, long NewOffset) ReadNew(string path, long offset)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length < offset) offset = 0;
        var bytes = new byte[stream.Length - offset];
        stream.Seek(offset, SeekOrigin.Begin);
        stream.ReadExactly(bytes);
        // Bytes after the last newline wait for a later call; from offset 0, a\nb\nc gives a and b
        // with NewOffset 4.
        var end = Array.LastIndexOf(bytes, (byte)'\n');
        if (end < 0) return (Array.Empty<string>(), offset);
        var text = System.Text.Encoding.UTF8.GetString(bytes, 0, end);
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        return (lines, offset + end + 1);
    }
}
