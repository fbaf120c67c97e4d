namespace LastHope.Bootstrapper.Core.Orchestration;

/// <summary>UpToDate, Updated, Installed, RolledBack and AlreadyRunning end with exit code 0.</summary>
public enum BootstrapperOutcome
{
    UpToDate,
    Updated,
    Installed,
    RolledBack,
    AlreadyRunning,
    Rejected,
    InfrastructureFailure,
}
