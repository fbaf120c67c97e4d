using System.Globalization;
using System.IO;

namespace LastHope.Bootstrapper.Core.Storage;

/// <summary>
/// Everything the update run writes lies under one root, so a module installed in a folder the user
/// chose keeps its versions, state and log beside it.
/// </summary>
public sealed record BootstrapperPaths(
    string VersionsDirectory,
    string DownloadsDirectory,
    string CurrentStateFile,
    string LogFile)
{
    public static BootstrapperPaths FromRoot(string rootDirectory) =>
        new(
            Path.Combine(rootDirectory, "versions"),
            Path.Combine(rootDirectory, "downloads"),
            Path.Combine(rootDirectory, "state", "current.json"),
            Path.Combine(rootDirectory, "logs", "bootstrapper.log"));

    /// <summary>Each installed package has its own folder, named by its manifest sequence.</summary>
    public string GetVersionDirectory(long sequence) =>
        Path.Combine(VersionsDirectory, sequence.ToString(CultureInfo.InvariantCulture));
}
