/*
 * Carries the feed address that a run fetches its manifest from.
 */
namespace LastHope.Bootstrapper.Core.Orchestration;

public sealed record BootstrapperRequest(Uri ManifestUri);
