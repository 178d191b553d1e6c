/*
 * Turns the stored theme text into an AppTheme, maps it to the toolkit's theme, and supplies
 * frozen text brushes for the taskbar.
 */
using System.Windows.Media;
using Wpf.Ui.Appearance;
using WpfAppTheme = Wpf.Ui.Appearance.ApplicationTheme;

namespace ClaudeUsage.Infrastructure.Theme;

/// <summary>
/// Pure mapping from the user's <see cref="AppTheme"/> choice to the concrete theme the UI toolkit
/// should apply.
/// </summary>
public static class ThemeResolver
{
    public static AppTheme ParseSetting(string value)
    {
        // IsDefined rejects numeric text that TryParse accepts but that names no member; null,
        // empty or unknown text falls back to System.
        return System.Enum.TryParse<AppTheme>(value, ignoreCase: true, out var parsed) && System.Enum.IsDefined(parsed)
            ? parsed
            : AppTheme.System;
    }

    /// <summary>
    /// Any value other than Light or Dark, System included, follows the Windows apps flag.
    /// </summary>
    public static WpfAppTheme Resolve(AppTheme setting, bool appsUseLightTheme) => setting switch
    {
        AppTheme.Light => WpfAppTheme.Light,
        AppTheme.Dark => WpfAppTheme.Dark,
        _ => appsUseLightTheme ? WpfAppTheme.Light : WpfAppTheme.Dark,
    };

    // Taskbar text follows the system theme (SystemUsesLightTheme), not the app theme.
    public static readonly SolidColorBrush NearBlackText = Frozen(0x14, 0x14, 0x14);
    public static readonly SolidColorBrush NearWhiteText = Frozen(0xE0, 0xE0, 0xE0);

    public static SolidColorBrush TaskbarText(bool systemUsesLightTheme) =>
        systemUsesLightTheme ? NearBlackText : NearWhiteText;

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes are read-only and can be shared across threads as these static instances.
        brush.Freeze();
        return brush;
    }
}
