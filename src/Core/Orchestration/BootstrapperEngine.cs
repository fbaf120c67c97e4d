/*
 * Runs one update pass in a fixed order: take the lock, read the installed state, then fetch,
 * verify, parse and check the manifest before anything is downloaded or started. The lock is held
 * until RunAsync returns, across every await. A BootstrapperUpdateException thrown here or by the
 * installer becomes the returned result, while any other exception leaves RunAsync. The state file
 * changes only after a newly installed launcher passes its probe, so a failed update leaves the
 * recorded version as it was.
 */
using LastHope.Bootstrapper.Core.Interprocess;
using LastHope.Bootstrapper.Core.Network;
using LastHope.Bootstrapper.Core.Packages;
using LastHope.Bootstrapper.Core.Processes;
using LastHope.Bootstrapper.Core.Security;
using LastHope.Bootstrapper.Core.Storage;

namespace LastHope.Bootstrapper.Core.Orchestration;

/// <summary>
/// One update run: lock, fetch and verify the manifest, install the package it names and start
/// the launcher, falling back to the installed version. Cancellation and local I/O errors pass up
/// to Program, which owns their codes.
/// </summary>
public sealed class BootstrapperEngine
{
    private readonly BootstrapperPaths _paths;
    private readonly NamedUpdateLock _updateLock;
    private readonly JsonCurrentVersionStore _currentStore;
    private readonly HttpUpdateContentClient _contentClient;
    private readonly EcdsaManifestVerifier _verifier;
    private readonly LauncherPackageInstaller _installer;
    private readonly LauncherProcessRunner _runner;
    private readonly BootstrapperPolicy _policy;

    public BootstrapperEngine(
        BootstrapperPaths paths,
        NamedUpdateLock updateLock,
        JsonCurrentVersionStore currentStore,
        HttpUpdateContentClient contentClient,
        EcdsaManifestVerifier verifier,
        LauncherPackageInstaller installer,
        LauncherProcessRunner runner,
        BootstrapperPolicy policy)
    {
        _paths = paths;
        _updateLock = updateLock;
        _currentStore = currentStore;
        _contentClient = contentClient;
        _verifier = verifier;
        _installer = installer;
        _runner = runner;
        _policy = policy;
    }

    public async Task<BootstrapperRunResult> RunAsync(
        BootstrapperRequest request,
        CancellationToken cancellationToken)
    {
        // A null handle means another run holds the lock; the using statement accepts null, and
        // otherwise releases the lock on every exit path.
        using var heldLock = _updateLock.TryAcquire();
        if (heldLock is null)
        {
            // Nothing has been read yet, so sequence, id and error fields are all null.
            return new BootstrapperRunResult(BootstrapperOutcome.AlreadyRunning, null, null, null, null);
        }

        // Declared outside the try so the catch can still report the sequence and id of a manifest
        // that was refused after it was parsed.
        UpdateManifest? manifest = null;
        try
        {
            // A missing or unreadable state file comes back as null and is treated as a first
            // install.
            var current = await _currentStore.ReadAsync(cancellationToken).ConfigureAwait(false);

            byte[] envelope;
            try
            {
                envelope = await _contentClient
                    .GetManifestEnvelopeAsync(request.ManifestUri, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (
                HttpUpdateContentClient.IsTransportFailure(exception, cancellationToken))
            {
                // Only transport failures and the HttpClient time-out are mapped here; a
                // cancellation by the run's own token is not caught and passes up.
                throw new BootstrapperUpdateException(
                    BootstrapperOutcome.InfrastructureFailure,
                    "LH-UPD-001",
                    "The update manifest could not be fetched.");
            }

            // Null covers a malformed envelope, an untrusted key id and a wrong signature alike,
            // so all three give the same code.
            var payload = _verifier.Verify(envelope)
                ?? throw new BootstrapperUpdateException(
                    BootstrapperOutcome.Rejected,
                    "LH-UPD-002",
                    "The update manifest is not signed by a trusted key.");

            manifest = UpdateManifest.Parse(payload);
            if (manifest is null
                || !Uri.TryCreate(request.ManifestUri, manifest.Package.Url, out var packageUri)
                || (packageUri.Scheme != Uri.UriSchemeHttp && packageUri.Scheme != Uri.UriSchemeHttps))
            {
                throw new BootstrapperUpdateException(
                    BootstrapperOutcome.Rejected,
                    "LH-UPD-004",
                    "The update manifest is not valid.");
            }

            // The sequence only grows; a replayed older manifest, or the same sequence with another
            // id, would roll the launcher back to a version the publisher has replaced.
            if (current is not null
                && (manifest.Sequence < current.Sequence
                    || (manifest.Sequence == current.Sequence
                        && !string.Equals(manifest.Id, current.Id, StringComparison.Ordinal))))
            {
                throw new BootstrapperUpdateException(
                    BootstrapperOutcome.Rejected,
                    "LH-UPD-005",
                    "The update manifest is older than the installed version.");
            }

            // The check above has already refused a different id with this sequence, so this is
            // the installed version itself: nothing is downloaded, and if it fails to start there
            // is no other version to fall back to.
            if (current is not null && manifest.Sequence == current.Sequence)
            {
                return await StartAsync(current, cancellationToken).ConfigureAwait(false)
                    ? Result(BootstrapperOutcome.UpToDate, manifest)
                    : throw NothingStarted();
            }

            // A refusal or failed download throws BootstrapperUpdateException, which the catch
            // turns into a result naming this manifest.
            var versionDirectory = await _installer
                .InstallAsync(manifest, packageUri, cancellationToken)
                .ConfigureAwait(false);
            if (await _runner
                .TryStartAsync(versionDirectory, manifest.EntryPoint, _policy.LaunchProbe, cancellationToken)
                .ConfigureAwait(false))
            {
                // The state moves only once the new version runs.
                await _currentStore
                    .WriteAsync(new InstalledVersion(manifest.Sequence, manifest.Id, manifest.EntryPoint))
                    .ConfigureAwait(false);
                return Result(
                    current is null ? BootstrapperOutcome.Installed : BootstrapperOutcome.Updated,
                    manifest);
            }

            // A fallback needs a recorded version; a first install whose launcher fails goes
            // straight to NothingStarted.
            if (current is not null && await StartAsync(current, cancellationToken).ConfigureAwait(false))
            {
                return new BootstrapperRunResult(
                    BootstrapperOutcome.RolledBack,
                    manifest.Sequence,
                    manifest.Id,
                    "LH-UPD-011",
                    "The new launcher failed to start; the installed version was started.");
            }

            throw NothingStarted();
        }
        catch (BootstrapperUpdateException exception)
        {
            return new BootstrapperRunResult(
                exception.Outcome,
                manifest?.Sequence,
                manifest?.Id,
                exception.ErrorCode,
                exception.Message);
        }
    }

    /// <summary>
    /// The folder comes from the recorded sequence, matching where the installer put that version.
    /// </summary>
    private Task<bool> StartAsync(InstalledVersion version, CancellationToken cancellationToken) =>
        _runner.TryStartAsync(
            _paths.GetVersionDirectory(version.Sequence),
            version.EntryPoint,
            _policy.LaunchProbe,
            cancellationToken);

    private static BootstrapperRunResult Result(BootstrapperOutcome outcome, UpdateManifest manifest) =>
        new(outcome, manifest.Sequence, manifest.Id, null, null);

    /// <summary>
    /// Returns the exception rather than throwing it, so callers can throw it from inside a
    /// conditional expression.
    /// </summary>
    private static BootstrapperUpdateException NothingStarted() =>
        new(
            BootstrapperOutcome.InfrastructureFailure,
            "LH-UPD-010",
            "No launcher version could be started.");
}
