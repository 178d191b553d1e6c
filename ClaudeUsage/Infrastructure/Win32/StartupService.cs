/*
 * Turns starting with Windows on or off through a value, named after the app, under the current
 * user's Run registry key. While enabled, that value holds the running executable's path;
 * IsEnabled only checks that the value exists.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ClaudeUsage.Infrastructure.Win32;

public sealed class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "ClaudeUsage";

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(AppName) is not null;
        }
    }

    public void Set(bool enable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing Run key makes Set a silent no-op.
        if (key is null)
        {
            return;
        }

        if (enable)
        {
            key.SetValue(AppName, ExePath);
        }
        else
        {
            // Disabling when the value is already absent does not throw.
            key.DeleteValue(AppName, throwOnMissingValue: false);
        }
    }

    private static string ExePath =>
        Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
}
