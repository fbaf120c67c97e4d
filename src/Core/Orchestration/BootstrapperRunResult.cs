namespace LastHope.Bootstrapper.Core.Orchestration;

/// <summary>
/// What one run ends with, as the log records it. The manifest's sequence and id are set once the
/// payload has been read, so a later refusal still names the version it refused.
/// </summary>
public sealed record BootstrapperRunResult(
    BootstrapperOutcome Outcome,
    long? ManifestSequence,
    string? ManifestId,
    string? ErrorCode,
    string? ErrorMessage);
