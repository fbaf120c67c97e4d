using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using LastHope.Bootstrapper.Core.Network;
using LastHope.Bootstrapper.Core.Orchestration;
using LastHope.Bootstrapper.Core.Security;
using LastHope.Bootstrapper.Core.Storage;

namespace LastHope.Bootstrapper.Core.Packages;

/// <summary>
/// Downloads, checks and unpacks a launcher package into versions/&lt;sequence&gt;. Nothing reaches
/// that folder before the size, the hash and every entry have passed.
/// </summary>
public sealed class LauncherPackageInstaller
{
    private readonly BootstrapperPaths _paths;
    private readonly HttpUpdateContentClient _contentClient;
    private readonly long _maxPackageBytes;

    public LauncherPackageInstaller(
        BootstrapperPaths paths,
        HttpUpdateContentClient contentClient,
        long maxPackageBytes)
    {
        _paths = paths;
        _contentClient = contentClient;
        _maxPackageBytes = maxPackageBytes;
    }

    /// <summary>
    /// Returns the version folder. A refusal or a failed download is thrown as
    /// BootstrapperUpdateException; the work files in downloads/ are removed either way.
    /// </summary>
    public async Task<string> InstallAsync(
        UpdateManifest manifest,
        Uri packageUri,
        CancellationToken cancellationToken)
    {
        var package = manifest.Package;
        if (package.Size > _maxPackageBytes)
        {
            throw Rejected("LH-UPD-007", "The launcher package exceeds the size limit.");
        }

        _ = Directory.CreateDirectory(_paths.DownloadsDirectory);
        var workPath = Path.Combine(_paths.DownloadsDirectory, Guid.NewGuid().ToString("N"));
        var archivePath = workPath + ".zip";
        var stagingDirectory = workPath + ".staging";
        try
        {
            long received;
            try
            {
                // The manifest's size is the limit, so a longer body stops at once.
                received = await _contentClient
                    .DownloadAsync(packageUri, archivePath, package.Size, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (
                HttpUpdateContentClient.IsTransportFailure(exception, cancellationToken))
            {
                throw new BootstrapperUpdateException(
                    BootstrapperOutcome.InfrastructureFailure,
                    "LH-UPD-006",
                    "The launcher package could not be downloaded.");
            }

            if (received != package.Size)
            {
                throw Rejected("LH-UPD-007", "The launcher package size does not match the manifest.");
            }

            await using (var archive = File.OpenRead(archivePath))
            {
                var hash = await SHA256.HashDataAsync(archive, cancellationToken).ConfigureAwait(false);
                if (!string.Equals(Convert.ToHexString(hash), package.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw Rejected("LH-UPD-008", "The launcher package hash does not match the manifest.");
                }
            }

            Extract(archivePath, stagingDirectory, manifest.EntryPoint);

            // A leftover folder of the same sequence, from a run that never recorded it, is replaced.
            var versionDirectory = _paths.GetVersionDirectory(manifest.Sequence);
            _ = Directory.CreateDirectory(_paths.VersionsDirectory);
            if (Directory.Exists(versionDirectory))
            {
                Directory.Delete(versionDirectory, recursive: true);
            }

            Directory.Move(stagingDirectory, versionDirectory);
            return versionDirectory;
        }
        finally
        {
            File.Delete(archivePath);
            if (Directory.Exists(stagingDirectory))
            {
                Directory.Delete(stagingDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Every entry is checked to land inside the staging folder before it is written. A damaged
    /// archive throws InvalidDataException, which is refused here so that it never leaves the engine.
    /// </summary>
    private static void Extract(string archivePath, string stagingDirectory, string entryPoint)
    {
        var root = Path.GetFullPath(stagingDirectory) + Path.DirectorySeparatorChar;
        _ = Directory.CreateDirectory(root);
        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            foreach (var entry in archive.Entries)
            {
                var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!destination.StartsWith(root, StringComparison.Ordinal))
                {
                    throw Rejected("LH-UPD-009", "A launcher package entry lies outside its folder.");
                }

                // Folder entries have an empty name.
                if (entry.Name.Length == 0)
                {
                    _ = Directory.CreateDirectory(destination);
                    continue;
                }

                _ = Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: false);
            }
        }
        catch (InvalidDataException)
        {
            throw Rejected("LH-UPD-009", "The launcher package is not a valid zip archive.");
        }

        if (!File.Exists(Path.Combine(root, entryPoint)))
        {
            throw Rejected("LH-UPD-009", "The launcher package has no entry point.");
        }
    }

    private static BootstrapperUpdateException Rejected(string errorCode, string message) =>
        new(BootstrapperOutcome.Rejected, errorCode, message);
}
