/*
 * Hands each signed-in usage reading on to other tools while forwarding is switched on: the JSON
 * of the summary is written to the chosen file and POSTed to the chosen URL, whichever of the two
 * is set. A failed write or POST is logged and kept as the status until the next reading tries
 * again. Active and Status describe the last forward for the settings page; Changed announces them.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Usage;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Forwarding;

public sealed class UsageForwarder(UserSettingsService settings, HttpClient http, ILogger<UsageForwarder> logger)
{
    private DateTimeOffset? _lastForwardedAt;
    private string? _error;

    /// <summary>True while forwarding is on and the last forward succeeded.</summary>
    public bool Active => settings.ForwardEnabled && _lastForwardedAt is not null && _error is null;

    public string Status =>
        !settings.ForwardEnabled ? "Aus"
        : _error is not null ? "Fehler: " + _error
        : _lastForwardedAt is { } at ? $"Zuletzt weitergeleitet um {at:HH:mm:ss}"
        : "Warte auf Daten…";

    public event EventHandler? Changed;

    /// <summary>Forwards the reading; one without data, or with forwarding off, is passed over.</summary>
    public async Task ForwardAsync(UsageSummary? summary)
    {
        if (!settings.ForwardEnabled || summary is not { IsAuthenticated: true })
        {
            return;
        }

        try
        {
            var json = JsonSerializer.Serialize(summary);
            if (!string.IsNullOrWhiteSpace(settings.ForwardFilePath))
            {
                await File.WriteAllTextAsync(settings.ForwardFilePath, json);
            }

            if (!string.IsNullOrWhiteSpace(settings.ForwardHttpUrl))
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(settings.ForwardHttpUrl, content);
                response.EnsureSuccessStatusCode();
            }

            _error = null;
            _lastForwardedAt = DateTimeOffset.Now;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Usage could not be forwarded");
            _error = ex.Message;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
