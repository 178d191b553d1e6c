/*
 * Applies the chosen theme with the Mica backdrop and keeps a System choice in step with Windows.
 * It remembers the last setting passed to Apply, and the Windows change handler uses that setting
 * to decide whether to re-apply the theme. Nothing is applied until Apply is first called.
 */
using System.Windows;
using Wpf.Ui.Appearance;

namespace ClaudeUsage.Infrastructure.Theme;

/// <summary>
/// Applies the user's theme setting and, while that setting follows Windows, re-applies it on the
/// UI thread whenever the Windows theme changes.
/// </summary>
public sealed class AppThemeController : IDisposable
{
    private readonly WindowsTheme _windowsTheme;
    private AppTheme _setting;

    public AppThemeController(WindowsTheme windowsTheme)
    {
        _windowsTheme = windowsTheme;
        _windowsTheme.Changed += OnWindowsThemeChanged;
    }

    public void Apply(AppTheme setting)
    {
        _setting = setting;
        ApplicationThemeManager.Apply(ThemeResolver.Resolve(setting, _windowsTheme.Current.AppsUseLightTheme),
            Wpf.Ui.Controls.WindowBackdropType.Mica, updateAccent: true);
    }

    private void OnWindowsThemeChanged(object sender, WindowsThemeState state)
    {
        // An explicit choice outlives the flip; following Windows is the only behaviour that moves.
        if (_setting != AppTheme.System)
        {
            return;
        }

        // The change event can arrive off the UI thread, so re-applying is posted to the
        // dispatcher. The setting is checked again there in case Apply has switched to an explicit
        // theme in the meantime.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            if (_setting == AppTheme.System)
            {
                Apply(AppTheme.System);
            }
        });
    }

    public void Dispose() => _windowsTheme.Changed -= OnWindowsThemeChanged;
}
