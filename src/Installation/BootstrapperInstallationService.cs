/*
 * Copies an executable into a root directory under a fixed .exe name, writes shortcuts through the
 * injected writer and optionally launches the installed copy through the injected launcher.
 * EnsureInstalledAsync validates and normalizes every input first. When the source already is the
 * installed file, it only refreshes shortcuts. Otherwise it stages a durable copy beside the
 * target and swaps it in with File.Replace or File.Move. A failure after the swap is followed by a
 * best-effort restore of the previous file from a backup, or deletion of a freshly created one,
 * and then the exception is rethrown. The backup is kept until shortcuts and the optional launch
 * have succeeded.
 */
using System.IO;

namespace LastHope.Bootstrapper.Installation;

/// <summary>Installs the currently running executable as the stable bootstrapper module.</summary>
public sealed class BootstrapperInstallationService
{
    private readonly IBootstrapperShortcutWriter _shortcutWriter;
    private readonly IInstalledBootstrapperLauncher _installedLauncher;

    public BootstrapperInstallationService(
        IBootstrapperShortcutWriter shortcutWriter,
        IInstalledBootstrapperLauncher installedLauncher)
    {
        _shortcutWriter = shortcutWriter;
        _installedLauncher = installedLauncher;
    }

    public async Task<BootstrapperInstallResult> EnsureInstalledAsync(
        BootstrapperInstallRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Each normalize step throws before anything is created, so a bad request leaves no
        // directory behind.
        var sourcePath = NormalizeExistingFile(request.SourceExecutablePath);
        var rootDirectory = NormalizeRoot(request.RootDirectory);
        var executableName = NormalizeExecutableName(request.InstalledExecutableName);
        var installedPath = Path.Combine(rootDirectory, executableName);

        // The root must exist before RejectReparsePoint can read its attributes; CreateDirectory
        // does nothing when it already exists.
        _ = Directory.CreateDirectory(rootDirectory);
        RejectReparsePoint(rootDirectory);

        // Source and target are the same file, so there is nothing to copy: only shortcuts are
        // rewritten and nothing is launched, whatever LaunchAfterInstallation says.
        if (PathsEqual(sourcePath, installedPath))
        {
            await _shortcutWriter.WriteAsync(installedPath, rootDirectory, cancellationToken)
                .ConfigureAwait(false);
            return new BootstrapperInstallResult(
                BootstrapperInstallDisposition.ReadyToContinue,
                installedPath);
        }

        // Staged in the root itself so the later Replace or Move stays in one directory; the dot
        // prefix, the 32-hex-digit GUID and the suffix keep it apart from the real file and from
        // parallel runs.
        var temporaryPath = Path.Combine(
            rootDirectory,
            $".{executableName}.{Guid.NewGuid():N}.installing");
        // Both stay unset until the installed file has actually changed; the catch block reads
        // them to decide whether a rollback is needed.
        string? backupPath = null;
        var installedNewFile = false;

        try
        {
            await CopyDurablyAsync(sourcePath, temporaryPath, cancellationToken).ConfigureAwait(false);
            // Last cancellation point before the installed file is touched.
            cancellationToken.ThrowIfCancellationRequested();

            if (File.Exists(installedPath))
            {
                // An existing target that is a link is refused rather than replaced.
                RejectReparsePoint(installedPath);
                backupPath = Path.Combine(
                    rootDirectory,
                    $".{executableName}.{Guid.NewGuid():N}.backup");
                // Swaps the staged copy in and keeps the former file at backupPath for rollback;
                // failures to carry over metadata such as attributes are ignored.
                File.Replace(temporaryPath, installedPath, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                // First install: a rename within the root directory.
                File.Move(temporaryPath, installedPath);
            }

            // From here on the installed file is new, so any later failure must undo it.
            installedNewFile = true;
            await _shortcutWriter.WriteAsync(installedPath, rootDirectory, cancellationToken)
                .ConfigureAwait(false);
            // Cancellation is honoured up to the launch; once the copy is launched nothing checks
            // the token again.
            cancellationToken.ThrowIfCancellationRequested();

            if (request.LaunchAfterInstallation)
            {
                _installedLauncher.Launch(installedPath, rootDirectory);
            }

            // The backup is dropped only after shortcuts and the optional launch succeeded, so
            // failures in those steps can still restore it.
            DeleteIfPresent(backupPath);
            // InstalledAndRelaunched only when this call launched the copy; otherwise the same
            // ReadyToContinue as the same-path branch.
            var disposition = request.LaunchAfterInstallation
                ? BootstrapperInstallDisposition.InstalledAndRelaunched
                : BootstrapperInstallDisposition.ReadyToContinue;
            return new BootstrapperInstallResult(disposition, installedPath);
        }
        catch
        {
            // After a successful Replace or Move the staged file is gone and this does nothing; it
            // matters when the copy itself failed part way.
            DeleteIfPresent(temporaryPath);
            if (installedNewFile)
            {
                RollBackInstalledFile(installedPath, backupPath);
            }

            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Resolves a relative path against the current directory and requires an existing file that is
    /// not a link; a symlinked source throws IOException.
    /// </summary>
    private static string NormalizeExistingFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The setup executable does not exist.", fullPath);
        }

        RejectReparsePoint(fullPath);
        return fullPath;
    }

    private static string NormalizeRoot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Rejects drive-relative forms such as C:Apps and driveless rooted forms such as \Apps,
        // which GetFullPath would otherwise resolve against the current directory or drive.
        if (!Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("The installation root must be absolute.", nameof(path));
        }

        // Trims one trailing separator, so D:\Apps\ and D:\Apps compare equal later; a bare drive
        // root keeps its separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    private static string NormalizeExecutableName(string executableName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executableName);
        // A name equal to its own file-name part has no directory component, so sub\a.exe or
        // ..\a.exe fail; the extension test ignores case, so Setup.EXE passes.
        if (!string.Equals(executableName, Path.GetFileName(executableName), StringComparison.Ordinal)
            || !string.Equals(Path.GetExtension(executableName), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "The installed executable name must be a simple .exe file name.",
                nameof(executableName));
        }

        return executableName;
    }

    /// <summary>
    /// Writes through and flushes explicitly so the staged copy is complete on storage before it
    /// can replace the installed file.
    /// </summary>
    private static async Task CopyDurablyAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var destination = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.WriteThrough);

        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        // FlushAsync empties the 131072-byte stream buffer; Flush(true) then asks the OS to push
        // its caches to the device.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        destination.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Puts the backup back over the new file when one exists; otherwise it deletes the new file of
    /// a first install.
    /// </summary>
    private static void RollBackInstalledFile(string installedPath, string? backupPath)
    {
        try
        {
            if (backupPath is not null && File.Exists(backupPath))
            {
                File.Move(backupPath, installedPath, overwrite: true);
            }
            else
            {
                DeleteIfPresent(installedPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The original failure is more actionable than this best-effort cleanup failure.
        }
    }

    /// <summary>
    /// GetAttributes reads the entry itself, so a symlink or junction carries the ReparsePoint
    /// flag; a missing path makes it throw.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("The installation target must not be a reparse point.");
        }
    }

    /// <summary>
    /// Case-insensitive ordinal match of full paths without trailing separators, e.g. C:\Apps\X.exe
    /// equals c:\apps\x.EXE; links are not resolved.
    /// </summary>
    private static bool PathsEqual(string left, string right) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tolerates null so the optional backup path can be passed unchecked.
    /// </summary>
    private static void DeleteIfPresent(string? path)
    {
        if (path is not null && File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
