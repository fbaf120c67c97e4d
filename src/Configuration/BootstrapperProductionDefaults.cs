using System.IO;

namespace LastHope.Bootstrapper.Configuration;

/// <summary>What a double-clicked distribution uses when no argument names a folder or a feed.</summary>
public static class BootstrapperProductionDefaults
{
    /// <summary>
    /// A placeholder under the reserved .invalid domain: the production host is set here by a
    /// release, and until then a run without --manifest fails to fetch (LH-UPD-001).
    /// </summary>
    public static Uri ManifestUri { get; } =
        new("https://updates.last-hope-launcher.invalid/bootstrapper/manifest.json");

    /// <summary>An empty root becomes %LOCALAPPDATA%\Last Hope Launcher; a given root is kept.</summary>
    public static BootstrapperCommandLineOptions Apply(BootstrapperCommandLineOptions options) =>
        options.RootDirectory.Length > 0
            ? options
            : options with
            {
                RootDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Last Hope Launcher"),
            };
}
