/*
 * Runs Program.Main end to end against a fresh temp root and an UpdateFeed. Each test checks exit
 * codes, the JSON log lines, the versions, state and downloads folders, and how often each
 * version's launcher ran, counted from its ran.txt. The tests belong to the "Program" collection,
 * which is defined as not parallel, because every run takes the same named update lock. Dispose
 * stops the feed and deletes the root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LastHope.Bootstrapper.Core.Interprocess;

namespace LastHope.Bootstrapper.Tests;

/// <summary>Runs share Program's update lock, so they do not run in parallel.</summary>
[CollectionDefinition("Program", DisableParallelization = true)]
public sealed class ProgramCollection;

[Collection("Program")]
public sealed class UpdateRunTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lh-run-").FullName;
    private readonly UpdateFeed _feed = new();

    public void Dispose()
    {
        _feed.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task UpdateRun_InstallsRestartsUpdatesAndFallsBack()
    {
        // Trace: sequence 1 is installed and started, and the next run finds nothing newer and
        // starts it again. Sequence 2 is an update. Sequence 3's launcher exits 1, so the run
        // falls back to 2 and logs LH-UPD-011, yet Main still returns 0.
        _feed.Publish(1, "2026.12.1", UpdateFeed.Launcher());
        Assert.Equal(0, await RunAsync());
        Assert.Equal(0, await RunAsync());
        _feed.Publish(2, "2026.12.2", UpdateFeed.Launcher());
        Assert.Equal(0, await RunAsync());
        _feed.Publish(3, "2026.12.3", UpdateFeed.Launcher(exitCode: 1));
        Assert.Equal(0, await RunAsync());

        Assert.Equal(
            ["Installed", "UpToDate", "Updated", "RolledBack"],
            LogLines().Select(line => line.GetProperty("outcome").GetString()));
        Assert.Equal("LH-UPD-011", LogLines()[^1].GetProperty("errorCode").GetString());
        // Version 1 ran in the Installed and UpToDate runs. Version 2 ran once when updated and
        // once more after the fallback. Version 3 ran once before it was rolled back.
        Assert.Equal(2, Starts(1));
        Assert.Equal(2, Starts(2));
        Assert.Equal(1, Starts(3));
        // After the rollback, the current state still names sequence 2 and no download is left
        // over.
        Assert.Contains("\"sequence\":2", File.ReadAllText(Path.Combine(_root, "state", "current.json")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_root, "downloads")));
    }

    [Theory]
    [InlineData("signature", "LH-UPD-002")]
    [InlineData("untrusted key", "LH-UPD-002")]
    [InlineData("invalid manifest", "LH-UPD-004")]
    [InlineData("older sequence", "LH-UPD-005")]
    [InlineData("same sequence, other id", "LH-UPD-005")]
    [InlineData("over the limit", "LH-UPD-007")]
    [InlineData("wrong size", "LH-UPD-007")]
    [InlineData("wrong hash", "LH-UPD-008")]
    [InlineData("broken zip", "LH-UPD-009")]
    [InlineData("entry outside", "LH-UPD-009")]
    [InlineData("no entry point", "LH-UPD-009")]
    [InlineData("package missing", "LH-UPD-006")]
    [InlineData("server stopped", "LH-UPD-001")]
    public async Task Refusal_EndsInItsCode_WithNothingNewInstalledOrStarted(string fault, string errorCode)
    {
        // Installs sequence 2 as the baseline and starts it once. Starts(2) must still be 1 at the
        // end, so a refused run does not start the installed version either.
        _feed.Publish(2, "v2", UpdateFeed.Launcher());
        Assert.Equal(0, await RunAsync());

        var package = UpdateFeed.Zip(("launcher.sh", UpdateFeed.Launcher()));
        _feed.Serve("v3.zip", package);
        var manifest = UpdateFeed.Manifest(3, "v3", package);
        // Each fault breaks one check. A signature made over a sequence-4 payload. An unknown key
        // id. An entry point of "../launcher.sh". Sequence 1, below the installed 2. Sequence 2
        // with a new id. A size of 3L << 30, that is 3221225472 bytes. A size one byte short. A
        // hash of 64 zeros that does not match. A zip with its last 30 bytes cut. An entry named
        // "../escaped.sh". No launcher.sh. A 404 package. A closed server.
        switch (fault)
        {
            case "signature": _feed.ServeManifest(manifest, signedPayload: UpdateFeed.Manifest(4, "v3", package)); break;
            case "untrusted key": _feed.ServeManifest(manifest, keyId: "another-key"); break;
            case "invalid manifest": _feed.ServeManifest(manifest.Replace("launcher.sh", "../launcher.sh")); break;
            case "older sequence": _feed.ServeManifest(UpdateFeed.Manifest(1, "v3", package)); break;
            case "same sequence, other id": _feed.ServeManifest(UpdateFeed.Manifest(2, "v3", package)); break;
            case "over the limit": _feed.ServeManifest(UpdateFeed.Manifest(3, "v3", package, size: 3L << 30)); break;
            case "wrong size": _feed.ServeManifest(UpdateFeed.Manifest(3, "v3", package, size: package.Length - 1)); break;
            case "wrong hash": _feed.ServeManifest(UpdateFeed.Manifest(3, "v3", package, sha256: new string('0', 64))); break;
            case "broken zip": ServePackage(package[..^30]); break;
            case "entry outside": ServePackage(UpdateFeed.Zip(("launcher.sh", ""), ("../escaped.sh", ""))); break;
            case "no entry point": ServePackage(UpdateFeed.Zip(("other.sh", ""))); break;
            case "package missing": _feed.ServeManifest(manifest.Replace("v3.zip", "missing.zip")); break;
            case "server stopped": _feed.Dispose(); break;
        }

        // Every refusal exits with 3, logs its code and leaves only version folder "2".
        Assert.Equal(3, await RunAsync());
        Assert.Equal(errorCode, LogLines()[^1].GetProperty("errorCode").GetString());
        Assert.Equal(["2"], Directory.EnumerateDirectories(Path.Combine(_root, "versions")).Select(Path.GetFileName));
        Assert.Equal(1, Starts(2));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_root, "downloads")));
    }

    [Fact]
    public async Task RunWhileTheLockIsHeld_EndsAlreadyRunning_WithoutFetching()
    {
        _feed.Publish(1, "2026.12.1", UpdateFeed.Launcher());
        // Holding the lock first makes the run end as AlreadyRunning with exit 0 and no request to
        // the feed. Once the lock is released, the next run goes ahead.
        using (var heldLock = new NamedUpdateLock("Local\\LastHopeLauncher.Update").TryAcquire())
        {
            Assert.NotNull(heldLock);
            Assert.Equal(0, await RunAsync());
        }

        Assert.Equal("AlreadyRunning", LogLines().Single().GetProperty("outcome").GetString());
        Assert.Equal(0, _feed.Requests);
        Assert.Equal(0, await RunAsync());
    }

    [Fact]
    public async Task LogThatCannotBeWritten_TurnsASuccessfulRunIntoExitCode3()
    {
        _feed.Publish(1, "2026.12.1", UpdateFeed.Launcher());
        // A directory where the log file should be makes the append fail. The run still installs
        // and starts version 1 once, but exits with 3.
        Directory.CreateDirectory(Path.Combine(_root, "logs", "bootstrapper.log"));

        Assert.Equal(3, await RunAsync());
        Assert.Equal(1, Starts(1));
    }

    /// <summary>Ctrl+C is a signal to the process, so this run is a process of its own.</summary>
    [Fact]
    public async Task CtrlC_EndsTheRunAsLhUpd014_AndIsLogged()
    {
        // This server accepts the connection and never answers, so the child process stays inside
        // its manifest fetch until it is interrupted.
        var silentServer = new TcpListener(IPAddress.Loopback, 0);
        silentServer.Start();
        using var process = Process.Start(new ProcessStartInfo(
            "dotnet",
            [
                "exec", "--runtimeconfig", Path.Combine(AppContext.BaseDirectory, "linux.runtimeconfig.json"),
                typeof(Program).Assembly.Location,
                "--root", _root,
                "--manifest", $"http://127.0.0.1:{((IPEndPoint)silentServer.LocalEndpoint).Port}/manifest.json",
            ]))!;
        // Waiting for the connection ensures the interrupt arrives mid-fetch. The connection is
        // kept open so the request hangs instead of failing.
        using var connection = await silentServer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
        // kill -INT sends SIGINT to the child, the same signal Ctrl+C sends in a terminal.
        await Process.Start("kill", ["-INT", process.Id.ToString()]).WaitForExitAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        silentServer.Stop();

        Assert.Equal(3, process.ExitCode);
        Assert.Equal("LH-UPD-014", LogLines().Single().GetProperty("errorCode").GetString());
    }

    private void ServePackage(byte[] package)
    {
        _feed.Serve("v3.zip", package);
        _feed.ServeManifest(UpdateFeed.Manifest(3, "v3", package));
    }

    /// <summary>
    /// Main is synchronous; Task.Run moves it to a pool thread so the test can await its exit code.
    /// </summary>
    private Task<int> RunAsync() =>
        Task.Run(() => Program.Main(["--root", _root, "--manifest", _feed.ManifestUri.ToString()]));

    private int Starts(long sequence)
    {
        var record = Path.Combine(_root, "versions", sequence.ToString(), "ran.txt");
        // Each start appends one line, so the line count is the number of starts, and a missing
        // file means zero.
        return File.Exists(record) ? File.ReadAllLines(record).Length : 0;
    }

    /// <summary>
    /// Each line of the log is its own JSON document and is parsed separately.
    /// </summary>
    private JsonElement[] LogLines() =>
        File.ReadAllLines(Path.Combine(_root, "logs", "bootstrapper.log"))
            .Select(line => JsonDocument.Parse(line).RootElement)
            .ToArray();
}
