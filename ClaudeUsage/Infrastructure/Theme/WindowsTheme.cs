/*
 * Reads the Windows light/dark flags at construction and reads them again after each General
 * user-preference change, raising Changed only when the result differs. The read function can be
 * injected, and _gate guards the stored state so Current can be read from any thread.
 */
using Microsoft.Win32;

namespace ClaudeUsage.Infrastructure.Theme;

/// <summary>
/// Holds the live Windows light/dark state read from the registry and raises <see cref="Changed"/>
/// when a general user-preference change alters it.
/// </summary>
public sealed class WindowsTheme : IDisposable
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly Func<WindowsThemeState> _read;
    private readonly object _gate = new();
    private WindowsThemeState _current;

    public WindowsTheme() : this(ReadRegistry)
    {
    }

    /// <summary>Takes the read that supplies the state, the way <see cref="ReadRegistry"/> supplies it by default.</summary>
    public WindowsTheme(Func<WindowsThemeState> read)
    {
        _read = read;
        // Reading in the constructor makes Current valid before the first preference change
        // arrives.
        _current = read();
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    public event EventHandler<WindowsThemeState> Changed;

    public WindowsThemeState Current
    {
        get { lock (_gate) { return _current; } }
    }

    /// <summary>
    /// Reads the state again and raises <see cref="Changed"/> only when it differs from the current one.
    /// </summary>
    public void Refresh()
    {
        // The read happens outside the lock and only the compare-and-swap is locked, so two
        // overlapping refreshes that read the same new state raise Changed once.
        var fresh = _read();

        lock (_gate)
        {
            if (fresh == _current)
            {
                return;
            }

            _current = fresh;
        }

        // Raised after the lock is released, so handlers never run while _gate is held.
        Changed?.Invoke(this, fresh);
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category == UserPreferenceCategory.General)
        {
            Refresh();
        }
    }

    private static WindowsThemeState ReadRegistry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return WindowsThemeState.FromRegistryValues(
            key?.GetValue("AppsUseLightTheme"),
            key?.GetValue("SystemUsesLightTheme"));
    }

    /// <summary>
    /// SystemEvents is static and keeps this instance referenced until the handler is removed.
    /// </summary>
    public void Dispose() => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
}
