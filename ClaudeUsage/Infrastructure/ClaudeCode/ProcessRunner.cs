/*
 * Runs one ProcessCall with no window and redirected streams. It reads stdout and stderr as raw
 * bytes for ConsoleOutput to decode, and waits for exit no longer than Timeout or until the caller
 * cancels. A timeout kills the process tree and returns NotCompleted, a start failure also returns
 * NotCompleted, and cancellation by the caller is thrown.
 */
using System.Diagnostics;

namespace ClaudeUsage.Infrastructure.ClaudeCode;

public sealed class ProcessRunner : IProcessRunner
{
    /// <summary>
    /// A bound on the wait, not an estimate of how long anything should take: "wsl -d D -e
    /// claude ..." for D without any WSL is answered only after the Windows feature timeout
    /// (~60 s) and emits nothing, so without a timeout every page visit leaks a process.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public async Task<ProcessResult> RunAsync(ProcessCall call, CancellationToken cancellationToken = default)
    {
        ProcessStartInfo info = new(call.FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        // ArgumentList passes each word as one argument, so paths with spaces need no quoting
        // here.
        foreach (string argument in call.Arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using Process process = new() { StartInfo = info };

        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Win32Exception covers a program that cannot be started, such as a file name that
            // does not exist; other exceptions propagate.
            return ProcessResult.NotCompleted(exception.Message);
        }

        // Closing stdin at once gives a child that reads input an end of input, instead of leaving
        // it waiting until the timeout.
        process.StandardInput.Close();

        // Both readers start before the wait, so the pipes are drained while the child runs.
        // Reading the base streams keeps the bytes intact for ConsoleOutput's encoding detection.
        Task<byte[]> stdout = ReadAllAsync(process.StandardOutput.BaseStream);
        Task<byte[]> stderr = ReadAllAsync(process.StandardError.BaseStream);

        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(Timeout);

        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // "wsl -d <unknown> -e ..." blocks without emitting anything: nothing else stops it
            Kill(process);

            // After the kill the pipes close, which lets the readers finish before the process is
            // disposed.
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);

            // The caller's own token takes precedence over a timeout of ours.
            cancellationToken.ThrowIfCancellationRequested();

            return ProcessResult.NotCompleted($"Keine Antwort nach {Timeout.TotalSeconds:0} s.");
        }

        int exitCode = process.ExitCode;

        string output = ConsoleOutput.Decode(await stdout.ConfigureAwait(false));

        return new ProcessResult(exitCode, output, ConsoleOutput.Decode(await stderr.ConfigureAwait(false)));
    }

    private static async Task<byte[]> ReadAllAsync(Stream stream)
    {
        using MemoryStream buffer = new();
        await stream.CopyToAsync(buffer).ConfigureAwait(false);

        return buffer.ToArray();
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited between WaitForExit and Kill.
        }
    }
}
