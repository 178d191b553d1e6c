/*
 * The two Windows light/dark flags: one for apps, one for the taskbar and Start.
 */
namespace ClaudeUsage.Infrastructure.Theme;

public readonly record struct WindowsThemeState(bool AppsUseLightTheme, bool SystemUsesLightTheme)
{
    /// <summary>
    /// Reads the registry DWORDs; a missing or unreadable value counts as light, the Windows default.
    /// </summary>
    public static WindowsThemeState FromRegistryValues(object? appsUseLightTheme, object? systemUsesLightTheme) =>
        new(IsLight(appsUseLightTheme), IsLight(systemUsesLightTheme));

    private static bool IsLight(object? value) => value is not int flag || flag != 0;
}
