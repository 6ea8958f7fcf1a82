/*
 * Runs an external command to completion, gathering stdout and stderr line by line, and returns
 * the trimmed stdout. A non-zero exit raises ProcException carrying both streams, which callers
 * either catch or let propagate.
 */
using System.Diagnostics;
using System.Text;

namespace TELTATRO.Blicks.Publish;

/// <summary>Minimal process runner — git and dotnet, capturing and surfacing output. Fails loudly on a non-zero exit.</summary>
public static class Proc
{
    public static string Run(string file, string arguments, string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var startInfo = new ProcessStartInfo(file, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
        };
        // Entries override inherited variables; only the given keys change.
        if (environment is not null)
            foreach (var (key, value) in environment) startInfo.Environment[key] = value;

        using var process = Process.Start(startInfo) ?? throw new ProcException($"Failed to start '{file}'.");
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) stdout.Append(e.Data).Append('\n'); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) stderr.Append(e.Data).Append('\n'); };
        // Reading both pipes asynchronously keeps a child that fills one buffer from blocking
        // while the other stays unread.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The parameterless wait also lets the async readers drain, so both builders are complete
        // afterwards.
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new ProcException($"'{file} {arguments}' failed (exit {process.ExitCode}):\n{stderr.ToString().Trim()}\n{stdout.ToString().Trim()}");
        return stdout.ToString().Trim();
    }
}

public sealed class ProcException(string message) : Exception(message);
