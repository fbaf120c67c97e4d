/*
 * Entry point that runs either an interactive WPF installer or the installed bootstrapper's update
 * run. Arguments are parsed first. In the self-installing distribution, production defaults are
 * applied. If the process is not running from the root directory's fixed executable path, the
 * installer window is shown and the launcher is optionally started after it closes. Otherwise the
 * installed copy refreshes its own installation, runs the update engine, writes a JSON log and
 * maps the outcome to an exit code. The code is 2 for unparsable arguments, 3 for failures and
 * otherwise 0.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using LastHope.Bootstrapper.Configuration;
using LastHope.Bootstrapper.Core.Interprocess;
using LastHope.Bootstrapper.Core.Network;
using LastHope.Bootstrapper.Core.Orchestration;
using LastHope.Bootstrapper.Core.Packages;
using LastHope.Bootstrapper.Core.Processes;
using LastHope.Bootstrapper.Core.Security;
using LastHope.Bootstrapper.Core.Storage;
using LastHope.Bootstrapper.Diagnostics;
using LastHope.Bootstrapper.Installation;
using LastHope.Bootstrapper.Installer;

namespace LastHope.Bootstrapper;

internal static class Program
{
    private const string LauncherExecutableName = "LastHopeLauncher.exe";

    /// <summary>
    /// WPF needs STAThread. Blocking here works because the installer branch is reached before any
    /// await, so Application.Run executes on this STA main thread; GetResult rethrows the original
    /// exception rather than an AggregateException.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => RunAsync(args).GetAwaiter().GetResult();

    private static async Task<int> RunAsync(string[] args)
    {
        var parseResult = BootstrapperCommandLine.Parse(args);
        if (!parseResult.IsSuccess)
        {
            return 2;
        }

        // Options is non-null once parsing succeeded.
        var options = parseResult.Options!;
        var isSelfInstallingDistribution = BootstrapperRuntimeMode.IsSelfInstallingDistribution;
        if (isSelfInstallingDistribution)
        {
            options = BootstrapperProductionDefaults.Apply(options);
            var processPath = Environment.ProcessPath
                ?? throw new InvalidOperationException("The setup process path is unavailable.");
            var installedPath = Path.Combine(options.RootDirectory, LauncherExecutableName);

            // A start from outside the installation folder shows the interactive installer.
            if (!PathsEqual(processPath, installedPath))
            {
                // Returns without entering the update path; the installed copy runs that when it
                // is launched.
                return RunInteractiveInstallation(processPath, options);
            }
        }

        return await RunInstalledBootstrapperAsync(options, isSelfInstallingDistribution);
    }

    private static int RunInteractiveInstallation(
        string processPath,
        BootstrapperCommandLineOptions options)
    {
        // One launcher instance serves both the service and the launch after the window closes.
        var launcher = new InstalledBootstrapperLauncher();
        var service = new BootstrapperInstallationService(new WindowsShortcutWriter(), launcher);
        var window = new InstallerWindow(
            service,
            processPath,
            LauncherExecutableName,
            options.RootDirectory);
        // Run blocks until the window closes, since closing the main window shuts the application
        // down.
        _ = new Application
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose,
        }.Run(window);

        // Exit code 0 also when the user closed early or unchecked the launch option.
        if (!window.IsInstallationComplete || !window.ShouldLaunchAfterClose)
        {
            return 0;
        }

        try
        {
            // InstallationRoot is the normalized path the view model wrote back, not the initial
            // default.
            launcher.Launch(window.InstalledExecutablePath, window.InstallationRoot);
            return 0;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException)
        {
            // The installation stays in place; only the launch failed, reported as exit code 3.
            _ = MessageBox.Show(
                "Лаунчер установлен, но его не удалось открыть. Запустите ярлык Last Hope Launcher вручную.",
                "Last Hope Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return 3;
        }
    }

    private static async Task<int> RunInstalledBootstrapperAsync(
        BootstrapperCommandLineOptions options,
        bool isSelfInstallingDistribution)
    {
        var paths = BootstrapperPaths.FromRoot(options.RootDirectory);
        var timeProvider = TimeProvider.System;
        var stopwatch = Stopwatch.StartNew();
        BootstrapperRunResult result;

        using var cancellation = new CancellationTokenSource();
        // Cancelling the event keeps Ctrl+C from ending the process, so the work unwinds through
        // the token and the log below is still written.
        ConsoleCancelEventHandler cancelHandler = (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;

        try
        {
            if (isSelfInstallingDistribution)
            {
                var installedProcessPath = Environment.ProcessPath
                    ?? throw new InvalidOperationException("The installed process path is unavailable.");
                var installService = new BootstrapperInstallationService(
                    new WindowsShortcutWriter(),
                    new InstalledBootstrapperLauncher());
                // The process already is the installed file here, so the service's same-path
                // branch only rewrites shortcuts.
                _ = await installService.EnsureInstalledAsync(
                    new BootstrapperInstallRequest(
                        installedProcessPath,
                        options.RootDirectory,
                        LauncherExecutableName,
                        LaunchAfterInstallation: false),
                    cancellation.Token);
            }

            result = await RunUpdateAsync(paths, options, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            result = Fatal("LH-UPD-014", "The bootstrapper operation was cancelled.");
        }
        catch (InvalidDataException)
        {
            // InvalidDataException is not an IOException, so it needs its own clause; it is
            // reported with the verification-key message.
            result = Fatal(
                "LH-UPD-003",
                "The embedded public verification keys are invalid.");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            result = Fatal("LH-UPD-013", "The bootstrapper could not access its local state.");
        }
        catch (Exception)
        {
            // Catch-all so every failure still ends in a logged result instead of an unhandled
            // exception.
            result = Fatal(
                "LH-UPD-015",
                "The bootstrapper encountered an unexpected local failure.");
        }
        finally
        {
            // Unsubscribes before logging, so a later Ctrl+C ends the process in the default way.
            Console.CancelKeyPress -= cancelHandler;
        }

        stopwatch.Stop();
        try
        {
            var log = new BootstrapperJsonLog(paths, timeProvider);
            // CancellationToken.None so a cancelled run still records its result.
            await log.WriteAsync(
                result,
                stopwatch.Elapsed,
                CancellationToken.None);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written turns the run into exit code 3, even after a successful
            // update.
            return 3;
        }

        return IsSuccessful(result.Outcome) ? 0 : 3;
    }

    /// <summary>
    /// Five outcomes count as success; every other one, including the InfrastructureFailure from
    /// Fatal, maps to exit code 3.
    /// </summary>
    private static bool IsSuccessful(BootstrapperOutcome outcome) =>
        outcome is BootstrapperOutcome.UpToDate or BootstrapperOutcome.Updated
            or BootstrapperOutcome.Installed or BootstrapperOutcome.RolledBack
            or BootstrapperOutcome.AlreadyRunning;

    private static bool PathsEqual(string left, string right) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Failures reported outside the engine have no manifest, so both manifest fields are null.
    /// </summary>
    private static BootstrapperRunResult Fatal(string errorCode, string errorMessage) =>
        new(
            BootstrapperOutcome.InfrastructureFailure,
            ManifestSequence: null,
            ManifestId: null,
            errorCode,
            errorMessage);

    private static async Task<BootstrapperRunResult> RunUpdateAsync(
        BootstrapperPaths paths,
        BootstrapperCommandLineOptions options,
        CancellationToken cancellationToken)
    {
        var keys = EmbeddedTrustedKeyStore.Load();
        // Disposed when this method returns, after the engine run has completed.
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        var contentClient = new HttpUpdateContentClient(httpClient);
        var currentStore = new JsonCurrentVersionStore(paths);
        // 2L keeps the product in 64-bit arithmetic: 2*1024*1024*1024 is 2,147,483,648, one above
        // int.MaxValue, which would overflow as an int.
        var installer = new LauncherPackageInstaller(
            paths,
            contentClient,
            2L * 1024 * 1024 * 1024);
        var runner = new LauncherProcessRunner(null);
        var lockManager = new NamedUpdateLock("Local\\LastHopeLauncher.Update");
        var verifier = new EcdsaManifestVerifier(keys);
        var engine = new BootstrapperEngine(
            paths,
            lockManager,
            currentStore,
            contentClient,
            verifier,
            installer,
            runner,
            BootstrapperPolicy.Default);
        // The engine receives every collaborator built above and returns the result the caller
        // logs.
        return await engine.RunAsync(
            new BootstrapperRequest(options.ManifestUri),
            cancellationToken);
    }
}
