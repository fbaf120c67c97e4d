namespace LastHope.Bootstrapper.Core.Orchestration;

/// <summary>
/// LaunchProbe is how long a started launcher is watched: a non-zero exit within it counts as a
/// failed start, which triggers the fallback to the installed version.
/// </summary>
public sealed record BootstrapperPolicy(TimeSpan LaunchProbe)
{
    public static BootstrapperPolicy Default { get; } = new(TimeSpan.FromSeconds(3));
}
