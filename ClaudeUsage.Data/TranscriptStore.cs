/*
 * Keeps per-file read offsets for transcripts. GetOffsets reads the stored offsets in one short
 * query, and BeginRun hands a fresh context to a TranscriptStoreRun.
 */
using Microsoft.EntityFrameworkCore;

namespace ClaudeUsage.Data;

public sealed class TranscriptStore
{
    private readonly IDbContextFactory<UsageDbContext> _contextFactory;

    public TranscriptStore(IDbContextFactory<UsageDbContext> contextFactory) => _contextFactory = contextFactory;

    public IReadOnlyDictionary<string, long> GetOffsets(IEnumerable<string> paths)
    {
        // Paths with no stored row are simply absent from the result.
        var wanted = paths.ToList();
        using var context = _contextFactory.CreateDbContext();
        return context.TranscriptFiles.Where(f => wanted.Contains(f.Path)).ToDictionary(f => f.Path, f => f.Offset);
    }

    /// <summary>
    /// The context is not disposed here; it lives as long as the run holds it.
    /// </summary>
    public TranscriptStoreRun BeginRun(string source) => new(_contextFactory.CreateDbContext(), source);
}
