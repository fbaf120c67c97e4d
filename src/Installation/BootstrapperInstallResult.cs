namespace LastHope.Bootstrapper.Installation;

/// <summary>
/// InstalledExecutablePath is always the stable module path, so the window can start it later even
/// when the service did not.
/// </summary>
public sealed record BootstrapperInstallResult(
    BootstrapperInstallDisposition Disposition,
    string InstalledExecutablePath);
