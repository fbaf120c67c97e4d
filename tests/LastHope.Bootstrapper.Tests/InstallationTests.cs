/*
 * Plays both shell collaborators itself: each shortcut and each launch is recorded as a command
 * string, while the install service copies real files. Each test gets a fresh temp folder whose
 * setup.exe holds "new module", and Dispose deletes the folder. The installer view model is tested
 * for success and three error cases. EnsureInstalledAsync is tested for a fresh install, for an
 * overwrite with working or failing shortcuts, and for a run started from the installed path.
 */
using LastHope.Bootstrapper.Installation;
using LastHope.Bootstrapper.Installer;

namespace LastHope.Bootstrapper.Tests;

/// <summary>The shell's shortcuts and process start are recorded here; the files are real.</summary>
public sealed class InstallationTests : IDisposable, IBootstrapperShortcutWriter, IInstalledBootstrapperLauncher
{
    private const string ModuleName = "LastHopeLauncher.exe";

    private readonly string _folder = Directory.CreateTempSubdirectory("lh-install-").FullName;
    private readonly List<string> _shortcuts = [];
    private readonly List<string> _launches = [];
    /// <summary>
    /// When set, the shortcut writer throws an IOException in place of a shell failure. It must be
    /// set before the service runs.
    /// </summary>
    private bool _shortcutsFail;

    public InstallationTests()
    {
        // The contents "new module" and "old module" show which copy ends up at the installed
        // path.
        File.WriteAllText(SetupPath, "new module");
    }

    private string SetupPath => Path.Combine(_folder, "setup.exe");

    private string RootDirectory => Path.Combine(_folder, "Last Hope Launcher");

    private string InstalledPath => Path.Combine(RootDirectory, ModuleName);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    Task IBootstrapperShortcutWriter.WriteAsync(string installedExecutablePath, string rootDirectory, CancellationToken cancellationToken)
    {
        if (_shortcutsFail)
        {
            throw new IOException("The shell refused the shortcut.");
        }

        // Records the same text the real shortcut's target and arguments form, so a test compares
        // one string, such as <root>/<ModuleName> --root "<root>".
        _shortcuts.Add($"{installedExecutablePath} --root \"{rootDirectory}\"");
        return Task.CompletedTask;
    }

    void IInstalledBootstrapperLauncher.Launch(string installedExecutablePath, string rootDirectory) =>
        _launches.Add($"{installedExecutablePath} --root \"{rootDirectory}\"");

    [Fact]
    public async Task InstallerWindow_Install_CopiesTheModuleAndWritesTheShortcuts()
    {
        // The trailing separator checks that the view model normalises the path: InstallationPath
        // is asserted below without it.
        var viewModel = NewViewModel(RootDirectory + Path.DirectorySeparatorChar);

        await viewModel.InstallAsync(CancellationToken.None);

        Assert.True(viewModel.IsCompleted);
        Assert.False(viewModel.HasError);
        Assert.Equal(InstalledPath, viewModel.InstalledExecutablePath);
        Assert.Equal(RootDirectory, viewModel.InstallationPath);
        Assert.Equal("new module", File.ReadAllText(InstalledPath));
        Assert.Equal([$"{InstalledPath} --root \"{RootDirectory}\""], _shortcuts);
        // An install from the window records no launch.
        Assert.Empty(_launches);
    }

    [Theory]
    [InlineData("Games/Last Hope", "УКАЖИТЕ ПАПКУ")]
    [InlineData("/sys/Last Hope Launcher", "НЕТ ДОСТУПА")]
    [InlineData("SETUP/Last Hope Launcher", "НЕ УДАЛОСЬ УСТАНОВИТЬ")]
    public async Task InstallerWindow_Install_ShowsTheErrorAndInstallsNothing(string path, string statusTitle)
    {
        // "SETUP" becomes the setup.exe path, so the third case asks to install beneath a file.
        // The other two give a relative path and a folder under /sys that the test process cannot
        // write. Each case expects an error, editable fields and no shortcuts.
        var viewModel = NewViewModel(path.Replace("SETUP", SetupPath));

        await viewModel.InstallAsync(CancellationToken.None);

        Assert.True(viewModel.HasError);
        Assert.Equal(statusTitle, viewModel.StatusTitle);
        // CanEdit stays true so the user can correct the path and try again.
        Assert.True(viewModel.CanEdit);
        Assert.Empty(_shortcuts);
    }

    [Fact]
    public async Task EnsureInstalled_Fresh_StartsTheInstalledModuleWhenAsked()
    {
        // LaunchAfterInstallation is left at its default here, and the test expects
        // InstalledAndRelaunched with exactly one recorded launch.
        var result = await NewService().EnsureInstalledAsync(
            new BootstrapperInstallRequest(SetupPath, RootDirectory, ModuleName),
            CancellationToken.None);

        Assert.Equal(new BootstrapperInstallResult(BootstrapperInstallDisposition.InstalledAndRelaunched, InstalledPath), result);
        Assert.Equal([$"{InstalledPath} --root \"{RootDirectory}\""], _launches);
    }

    [Theory]
    [InlineData(false, "new module")]
    [InlineData(true, "old module")]
    public async Task EnsureInstalled_OverAnOlderModule_KeepsItsBackupUntilEveryStepPassed(bool shortcutsFail, string expectedModule)
    {
        // An older module already sits at the installed path, so the install must replace it.
        Directory.CreateDirectory(RootDirectory);
        File.WriteAllText(InstalledPath, "old module");
        _shortcutsFail = shortcutsFail;

        var install = NewService().EnsureInstalledAsync(
            new BootstrapperInstallRequest(SetupPath, RootDirectory, ModuleName, LaunchAfterInstallation: false),
            CancellationToken.None);

        // If the shortcuts fail, the IOException reaches the caller and "old module" is back in
        // place. Otherwise "new module" stays. Either way the root holds only the module file
        // afterwards, so no backup copy is left behind.
        if (shortcutsFail)
        {
            await Assert.ThrowsAsync<IOException>(() => install);
        }
        else
        {
            // With LaunchAfterInstallation false, the disposition is ReadyToContinue rather than a
            // relaunch.
            Assert.Equal(BootstrapperInstallDisposition.ReadyToContinue, (await install).Disposition);
        }

        Assert.Equal(expectedModule, File.ReadAllText(InstalledPath));
        Assert.Equal([InstalledPath], Directory.GetFiles(RootDirectory));
        Assert.Empty(_launches);
    }

    [Fact]
    public async Task EnsureInstalled_FromTheInstalledPath_OnlyRefreshesTheShortcuts()
    {
        Directory.CreateDirectory(RootDirectory);
        File.WriteAllText(InstalledPath, "installed module");

        // The source path equals the installed path, so the expected outcome is a single shortcut
        // write, no launch and no extra file in the root.
        var result = await NewService().EnsureInstalledAsync(
            new BootstrapperInstallRequest(InstalledPath, RootDirectory, ModuleName),
            CancellationToken.None);

        Assert.Equal(BootstrapperInstallDisposition.ReadyToContinue, result.Disposition);
        Assert.Single(_shortcuts);
        Assert.Empty(_launches);
        Assert.Equal([InstalledPath], Directory.GetFiles(RootDirectory));
    }

    /// <summary>
    /// This test object serves as both the shortcut writer and the launcher.
    /// </summary>
    private BootstrapperInstallationService NewService() => new(this, this);

    private InstallerViewModel NewViewModel(string installationPath) =>
        new(NewService(), SetupPath, ModuleName, installationPath);
}
