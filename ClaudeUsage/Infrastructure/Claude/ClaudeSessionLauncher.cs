/*
 * Starts Claude Code on Windows: an interactive session in a console window, or one short hidden
 * prompt whose API call makes Claude Code renew its expired sign-in token. A missing claude is
 * ignored; the polls keep reporting the signed-out state.
 */
using System.Diagnostics;
using ClaudeUsage.Infrastructure.ClaudeCode;

namespace ClaudeUsage.Infrastructure.Claude;

public static class ClaudeSessionLauncher
{
    /// <summary>Opens a console window running an interactive Claude Code session.</summary>
    public static void Start()
    {
        try
        {
            Process.Start(new ProcessStartInfo("cmd.exe", $"/k {ClaudeCodeCommands.ClaudeProgram}")
            {
                UseShellExecute = true,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>Runs one hidden prompt in the background, so Claude Code refreshes its token.</summary>
    public static void RefreshTokenSilently()
    {
        if (new ExecutableLocator().Find(ClaudeCodeCommands.ClaudeProgram) is { } claude)
        {
            _ = new ProcessRunner().RunAsync(new ProcessCall(claude, ["-p", "ok"]));
        }
    }
}
