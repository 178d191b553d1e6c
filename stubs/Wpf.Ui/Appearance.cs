/*
 * Stand-in for the Wpf.Ui theme manager, which no registry here serves. It paints the open windows'
 * background and text in the applied theme; backdrops and accents are not drawn.
 */
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>The application's theme.</summary>
public enum ApplicationTheme
{
    Dark,
    Light,
}

/// <summary>Applies a theme to the application's windows.</summary>
public static class ApplicationThemeManager
{
    public static void Apply(ApplicationTheme theme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica,
        bool updateAccent = true)
    {
        var dark = theme == ApplicationTheme.Dark;
        var background = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3));
        var text = new SolidColorBrush(dark ? Colors.White : Colors.Black);
        if (Application.Current is not { } application)
        {
            return;
        }

        foreach (Window window in application.Windows)
        {
            // Windows that draw their own see-through background, such as the taskbar widget, keep it.
            if (!window.AllowsTransparency && window.Background is not SolidColorBrush { Color.A: 0 })
            {
                window.Background = background;
                window.Foreground = text;
            }
        }
    }
}
