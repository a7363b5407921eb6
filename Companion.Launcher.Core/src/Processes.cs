using System.Diagnostics;

namespace Companion.Launcher.Core;

/// <summary>Starts the game as its own process.</summary>
public static class ProcessGameRuntime
{
    public static RunningGame Start(LaunchPlan plan) =>
        new(Process.Start(StartInfo(plan)) ?? throw new InvalidOperationException("Could not start " + plan.FileName + "."));

    /// <summary>Each argument stays one argument; no shell reads them.</summary>
    internal static ProcessStartInfo StartInfo(LaunchPlan plan)
    {
        var info = new ProcessStartInfo(plan.FileName) { UseShellExecute = false, WorkingDirectory = plan.WorkingDirectory ?? "" };
        // Windows splits a command line by its own rules, which ArgumentList quotes for. Mono elsewhere
        // splits it as a POSIX shell would, so there each argument is single-quoted instead.
        if (OperatingSystem.IsWindows()) foreach (string argument in plan.Arguments) info.ArgumentList.Add(argument);
        else info.Arguments = string.Join(" ", plan.Arguments.Select(argument => "'" + argument.Replace("'", "'\\''") + "'"));
        return info;
    }
}

/// <summary>A started game; disposing releases the handle and leaves the game running.</summary>
public sealed class RunningGame(Process process) : IDisposable
{
    public bool HasExited => process.HasExited;

    public void Dispose() => process.Dispose();
}

public sealed record SetupProcessResult(int ExitCode, string StandardOutput, string StandardError);

/// <summary>Runs a setup program to its end and collects what it printed.</summary>
public static class SetupProcessRunner
{
    public static async Task<SetupProcessResult> RunAsync(LaunchPlan plan, CancellationToken cancellationToken)
    {
        ProcessStartInfo info = ProcessGameRuntime.StartInfo(plan);
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        using Process process = Process.Start(info) ?? throw new InvalidOperationException("Could not start " + plan.FileName + ".");
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill(true);
            throw;
        }
        return new(process.ExitCode, await output, await error);
    }
}
