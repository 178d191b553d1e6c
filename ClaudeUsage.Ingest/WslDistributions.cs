/*
 * Defines the running-distributions abstraction and its wsl.exe implementation. The implementation
 * starts the executable with "-l --running -q" and copies stdout asynchronously while it waits up
 * to 10 seconds. It then parses the UTF-16 bytes into trimmed, non-empty names. A timeout, a
 * non-zero exit or a failure to start logs a warning and returns an empty list.
 */
namespace ClaudeUsage.Ingest;

using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>The WSL distributions that are running on this machine.</summary>
public interface IWslDistributions
{
    IReadOnlyList<string> Running();
}

/// <summary>
/// Lists the running WSL distributions by running the host's <c>wsl.exe</c>.
/// </summary>
/// <remarks>
/// <c>wsl.exe</c> prints its output in UTF-16, so the output is decoded as such, any
/// stray <c>NUL</c> is removed and the text is split into lines. A host without
/// <c>wsl.exe</c>, or one whose output cannot be read, yields nothing —
/// ingestion of the Windows transcripts proceeds either way.
/// </remarks>
public sealed class WslDistributions(
    ILogger<WslDistributions> logger,
    string executable = "wsl.exe") : IWslDistributions
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public IReadOnlyList<string> Running()
    {
        var start = new ProcessStartInfo(executable)
        {
            ArgumentList = { "-l", "--running", "-q" },
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };

        try
        {
            // Turning a null process into InvalidOperationException routes it into the catch
            // below.
            using var process = Process.Start(start) ?? throw new InvalidOperationException(executable + " did not start");
            using var stdout = new MemoryStream();
            // Draining stdout while waiting keeps the child from blocking on a full pipe, which
            // would otherwise run the wait into its timeout.
            var copied = process.StandardOutput.BaseStream.CopyToAsync(stdout);
            if (!process.WaitForExit(Timeout))
            {
                // On timeout the process tree is killed, and no partial output is parsed.
                process.Kill(entireProcessTree: true);
                logger.LogWarning("{Executable} did not list the running distributions within {Seconds} s", executable, Timeout.TotalSeconds);
                return [];
            }
            // After exit, this waits for the copy to finish, so the buffer holds all the output
            // before it is parsed.
            copied.Wait();
            if (process.ExitCode != 0)
            {
                logger.LogWarning("{Executable} exited with {ExitCode} listing the running distributions", executable, process.ExitCode);
                return [];
            }
            return Parse(stdout.ToArray());
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            logger.LogWarning(e, "Could not run {Executable} to list the running distributions", executable);
            return [];
        }
    }

    /// <summary>The distribution names in the UTF-16 output of <c>wsl.exe -l --running -q</c>.</summary>
    public static IReadOnlyList<string> Parse(byte[] stdout)
    {
        // Example: "A\r\nB\r\n" splits on '\n' into "A\r", "B\r" and an empty string. Trim drops
        // the '\r' and the length filter drops the empty string, leaving ["A", "B"].
        var text = Encoding.Unicode.GetString(stdout).Replace("\0", "");
        return [.. text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)];
    }
}
