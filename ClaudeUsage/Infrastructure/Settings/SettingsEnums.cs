/*
 * The small choices the settings page offers and the user settings store.
 */
namespace ClaudeUsage.Infrastructure.Settings;

/// <summary>What colours the widget's projection marker: the forecast reach or the estimated use.</summary>
public enum WidgetMarkerColorMode
{
    Forecast,
    Utilization,
}

/// <summary>What happens once the sign-in has gone stale: only show it, or refresh the token.</summary>
public enum StaleSessionAction
{
    Prompt,
    AutoLaunch,
}

/// <summary>A window's floating position and size in DIP, and whether it was maximised.</summary>
public sealed record WindowBounds(double Left, double Top, double Width, double Height, bool Maximised);
