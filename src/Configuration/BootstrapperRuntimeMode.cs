namespace LastHope.Bootstrapper.Configuration;

/// <summary>
/// The build decides the mode: only "-p:SelfInstallingDistribution=true" defines the constant, so
/// no argument or setting can turn a development build into the installer or back.
/// </summary>
public static class BootstrapperRuntimeMode
{
    public static bool IsSelfInstallingDistribution =>
#if SELF_INSTALLING_DISTRIBUTION
        true;
#else
        false;
#endif
}
