using System.ComponentModel;
using System.Diagnostics;

namespace LastHope.Bootstrapper.Installation;

/// <summary>Starts the installed module the way its shortcuts do.</summary>
public sealed class InstalledBootstrapperLauncher : IInstalledBootstrapperLauncher
{
    /// <summary>
    /// "--root" lets a module installed in a folder the user chose find itself there again. A failed
    /// start is thrown as InvalidOperationException, which the callers report.
    /// </summary>
    public void Launch(string installedExecutablePath, string rootDirectory)
    {
        var startInfo = new ProcessStartInfo(installedExecutablePath)
        {
            WorkingDirectory = rootDirectory,
            UseShellExecute = false,
            ArgumentList = { "--root", rootDirectory },
        };
        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("The installed bootstrapper did not start.");
        }
        catch (Win32Exception exception)
        {
            throw new InvalidOperationException("The installed bootstrapper could not be started.", exception);
        }
    }
}
