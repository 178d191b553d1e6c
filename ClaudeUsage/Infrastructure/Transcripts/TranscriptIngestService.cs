/*
 * Runs the transcript ingestor once a minute until the host stops and hands each result to
 * TranscriptIngestLog. A failed pass is logged as a warning and the loop carries on.
 */
using ClaudeUsage.Ingest;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Transcripts;

/// <summary>
/// Background service that periodically imports Claude Code transcripts through the ingestor.
/// Throttled to a 60-second interval.
/// </summary>
public sealed class TranscriptIngestService(
    TranscriptIngestor ingestor,
    ILogger<TranscriptIngestService> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

    private readonly TranscriptIngestLog _log = new(logger, TimeProvider.System);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // RunOnce is synchronous, so Task.Run keeps it off the calling thread; the
                // stopping token is passed into it as well.
                var result = await Task.Run(() => ingestor.RunOnce(stoppingToken), stoppingToken);
                _log.Write(result);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "Transcript ingest failed");
            }

            // The minute is counted from the end of a pass, so a slow pass spaces the passes
            // further apart.
            await Task.Delay(Interval, stoppingToken);
        }
    }
}
