using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace LastHope.Bootstrapper.Core.Processes;

/// <summary>Starts an installed launcher and watches it long enough to tell whether it started.</summary>
public sealed class LauncherProcessRunner
{
    private readonly IReadOnlyList<string>? _arguments;

    /// <param name="arguments">The launcher's command-line arguments; null passes none.</param>
    public LauncherProcessRunner(IReadOnlyList<string>? arguments)
    {
        _arguments = arguments;
    }

    /// <summary>
    /// Starts the entry point with the version folder as working folder. A start that throws, or a
    /// non-zero exit within the probe, is a failure; a launcher still running after the probe, or
    /// one that exited with 0, has started. The launcher is never stopped.
    /// </summary>
    public async Task<bool> TryStartAsync(
        string versionDirectory,
        string entryPoint,
        TimeSpan launchProbe,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(versionDirectory, entryPoint))
        {
            WorkingDirectory = versionDirectory,
            UseShellExecute = false,
        };
        foreach (var argument in _arguments ?? [])
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return false;
        }

        if (process is null)
        {
            return false;
        }

        using (process)
        {
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            probe.CancelAfter(launchProbe);
            try
            {
                await process.WaitForExitAsync(probe.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return true;
            }

            return process.ExitCode == 0;
        }
    }
}
