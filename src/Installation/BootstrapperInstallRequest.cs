/*
 * Immutable inputs for one install run, launching afterwards unless told otherwise.
 */
namespace LastHope.Bootstrapper.Installation;

public sealed record BootstrapperInstallRequest(
    string SourceExecutablePath,
    string RootDirectory,
    string InstalledExecutableName,
    bool LaunchAfterInstallation = true);
