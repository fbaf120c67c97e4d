using System.IO;

namespace LastHope.Bootstrapper.Configuration;

/// <summary>
/// Reads "--root &lt;absolute folder&gt;" and "--manifest &lt;absolute http or https URI&gt;", each at most
/// once and in any order. Anything else fails, so a mistyped shortcut never runs with a guessed
/// folder or feed.
/// </summary>
public static class BootstrapperCommandLine
{
    private static readonly BootstrapperCommandLineResult Failure = new(false, null);

    public static BootstrapperCommandLineResult Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        string? rootDirectory = null;
        Uri? manifestUri = null;
        for (var index = 0; index < args.Length; index += 2)
        {
            // Every argument takes a value, so a name in the last position has none.
            if (index + 1 >= args.Length)
            {
                return Failure;
            }

            var value = args[index + 1];
            switch (args[index])
            {
                case "--root" when rootDirectory is null && Path.IsPathFullyQualified(value):
                    rootDirectory = value;
                    break;
                case "--manifest" when manifestUri is null && TryParseManifestUri(value, out var uri):
                    manifestUri = uri;
                    break;
                default:
                    return Failure;
            }
        }

        // A development build has no default folder; the self-installing distribution gets one
        // from BootstrapperProductionDefaults.Apply.
        if (rootDirectory is null && !BootstrapperRuntimeMode.IsSelfInstallingDistribution)
        {
            return Failure;
        }

        return new BootstrapperCommandLineResult(
            true,
            new BootstrapperCommandLineOptions(
                rootDirectory ?? string.Empty,
                manifestUri ?? BootstrapperProductionDefaults.ManifestUri));
    }

    private static bool TryParseManifestUri(string value, out Uri uri) =>
        Uri.TryCreate(value, UriKind.Absolute, out uri!)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}

/// <summary>Options is set whenever IsSuccess is true.</summary>
public sealed record BootstrapperCommandLineResult(
    bool IsSuccess,
    BootstrapperCommandLineOptions? Options);
