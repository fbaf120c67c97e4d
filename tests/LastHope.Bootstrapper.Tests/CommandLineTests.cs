/*
 * Checks Program's argument handling. A bad command line makes Main return 2 before anything is
 * created under the root. Parse accepts --root and --manifest in either order and falls back to
 * the production manifest when --manifest is absent. The class is in the "Program" collection so
 * it does not run in parallel with the update runs.
 */
using LastHope.Bootstrapper.Configuration;

namespace LastHope.Bootstrapper.Tests;

[Collection("Program")]
public sealed class CommandLineTests
{
    /// <summary>
    /// The root is unique to each test run and is never created by the test. So if the folder
    /// exists after Main, Main made it.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "lh-args-" + Guid.NewGuid().ToString("N"));

    [Theory]
    [InlineData("--root", "relative/folder")]
    [InlineData("--root", "/abs", "--verbose", "x")]
    [InlineData("--root", "/abs", "--root", "/other")]
    [InlineData("--root", "/abs", "--manifest")]
    [InlineData("--root", "/abs", "--manifest", "ftp://127.0.0.1/manifest.json")]
    [InlineData("--manifest", "http://127.0.0.1/manifest.json")]
    public void BadArguments_ExitWith2_AndNothingElseHappens(params string[] args)
    {
        // "/abs" is swapped for a real absolute path. The cases then cover a relative root, an
        // unknown option, a repeated --root, --manifest with no value, an ftp manifest and a
        // missing --root.
        var withRoot = args.Select(arg => arg == "/abs" ? Root : arg).ToArray();

        Assert.Equal(2, Program.Main(withRoot));
        Assert.False(Directory.Exists(Root));
    }

    [Fact]
    public void Parse_TakesEitherOrder_AndDefaultsTheManifestToProduction()
    {
        var swapped = BootstrapperCommandLine.Parse(["--manifest", "https://127.0.0.1/m.json", "--root", Root]);
        var rootOnly = BootstrapperCommandLine.Parse(["--root", Root]);

        Assert.Equal(new BootstrapperCommandLineOptions(Root, new Uri("https://127.0.0.1/m.json")), swapped.Options);
        Assert.Equal(BootstrapperProductionDefaults.ManifestUri, rootOnly.Options!.ManifestUri);
    }
}
