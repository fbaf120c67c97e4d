/*
 * Declares how an install step can end, plus the seams that write shortcuts and launch the
 * installed executable from its path and root directory.
 */
namespace LastHope.Bootstrapper.Installation;

public enum BootstrapperInstallDisposition
{
    ReadyToContinue,
    Installed,
    InstalledAndRelaunched
}

public interface IBootstrapperShortcutWriter
{
    Task WriteAsync(
        string installedExecutablePath,
        string rootDirectory,
        CancellationToken cancellationToken);
}

public interface IInstalledBootstrapperLauncher
{
    void Launch(string installedExecutablePath, string rootDirectory);
}
