using System.IO;
using System.Text.Json;

namespace LastHope.Bootstrapper.Core.Storage;

/// <summary>The version that last started: the one to run again, and the floor for the next manifest.</summary>
public sealed record InstalledVersion(long Sequence, string Id, string EntryPoint);

/// <summary>Keeps the installed version in state/current.json.</summary>
public sealed class JsonCurrentVersionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly BootstrapperPaths _paths;

    public JsonCurrentVersionStore(BootstrapperPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// A missing or unreadable file means nothing is installed, so the next run installs afresh
    /// instead of failing for good.
    /// </summary>
    public async Task<InstalledVersion?> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(_paths.CurrentStateFile);
            var version = await JsonSerializer
                .DeserializeAsync<InstalledVersion>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return version is { Sequence: > 0, Id.Length: > 0, EntryPoint.Length: > 0 } ? version : null;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The state is written to a temporary file and moved over the old one, so a crash leaves
    /// either the previous version or the new one, never half a file. It takes no token: it is
    /// written once the launcher already runs, and a late cancellation must not drop that record.
    /// </summary>
    public async Task WriteAsync(InstalledVersion version)
    {
        var directory = Path.GetDirectoryName(_paths.CurrentStateFile)!;
        _ = Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".current.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, version, JsonOptions).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, _paths.CurrentStateFile, overwrite: true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }
}
