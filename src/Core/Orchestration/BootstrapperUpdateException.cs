namespace LastHope.Bootstrapper.Core.Orchestration;

/// <summary>
/// A refused or unreachable update. The engine turns it into its result, so it never reaches
/// Program, whose own codes stay for cancellation and local failures.
/// </summary>
public sealed class BootstrapperUpdateException : Exception
{
    public BootstrapperUpdateException(BootstrapperOutcome outcome, string errorCode, string message)
        : base(message)
    {
        Outcome = outcome;
        ErrorCode = errorCode;
    }

    public BootstrapperOutcome Outcome { get; }

    public string ErrorCode { get; }
}
