namespace LastHope.Bootstrapper.Configuration;

/// <summary>
/// RootDirectory is empty only in the self-installing distribution started without arguments;
/// BootstrapperProductionDefaults.Apply fills it before anything reads it.
/// </summary>
public sealed record BootstrapperCommandLineOptions(string RootDirectory, Uri ManifestUri);
