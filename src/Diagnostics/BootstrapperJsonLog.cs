/*
 * Records each run as one JSON line: the run result, the current UTC time and the elapsed
 * milliseconds go into a private record, which is serialized and appended with a newline to the
 * log file from BootstrapperPaths. The log folder is created first if needed. Because each call
 * adds exactly one line, a reader can parse the file line by line.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LastHope.Bootstrapper.Core.Orchestration;
using LastHope.Bootstrapper.Core.Storage;

namespace LastHope.Bootstrapper.Diagnostics;

/// <summary>Appends one JSON line a run to logs/bootstrapper.log, the only record of a run without a window.</summary>
public sealed class BootstrapperJsonLog
{
    /// <summary>
    /// Web defaults give camelCase names such as "outcome" and "errorCode". The string enum
    /// converter writes an outcome by its name, for example "RolledBack", rather than as a number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly BootstrapperPaths _paths;
    private readonly TimeProvider _timeProvider;

    public BootstrapperJsonLog(BootstrapperPaths paths, TimeProvider timeProvider)
    {
        _paths = paths;
        _timeProvider = timeProvider;
    }

    public async Task WriteAsync(
        BootstrapperRunResult result,
        TimeSpan elapsed,
        CancellationToken cancellationToken)
    {
        // The cast drops the fraction, so an elapsed time of 1234.9 ms is logged as 1234.
        var line = JsonSerializer.Serialize(
            new LogEntry(
                _timeProvider.GetUtcNow(),
                result.Outcome,
                result.ManifestSequence,
                result.ManifestId,
                result.ErrorCode,
                result.ErrorMessage,
                (long)elapsed.TotalMilliseconds),
            JsonOptions);
        _ = Directory.CreateDirectory(Path.GetDirectoryName(_paths.LogFile)!);
        // If the log path cannot be appended to, for instance because a directory has that name,
        // the exception reaches the caller. The run test expects that case to end with exit code
        // 3.
        await File.AppendAllTextAsync(_paths.LogFile, line + "\n", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The parameter names become the JSON property names, and their order is the order of fields
    /// in each line.
    /// </summary>
    private sealed record LogEntry(
        DateTimeOffset Timestamp,
        BootstrapperOutcome Outcome,
        long? ManifestSequence,
        string? ManifestId,
        string? ErrorCode,
        string? ErrorMessage,
        long ElapsedMilliseconds);
}
