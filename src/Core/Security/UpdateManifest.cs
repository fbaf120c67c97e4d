using System.IO;
using System.Text.Json;
using LastHope.Bootstrapper.Configuration;

namespace LastHope.Bootstrapper.Core.Security;

/// <summary>The signed payload: which version to run, and the package that holds it.</summary>
public sealed record UpdateManifest(
    int SchemaVersion,
    string Id,
    long Sequence,
    string EntryPoint,
    UpdatePackage Package)
{
    /// <summary>
    /// Returns null unless the payload is schema 1 with an id, a sequence above 0, an entry point
    /// inside the package and a package with a URL, a size and a 64-digit SHA-256.
    /// </summary>
    public static UpdateManifest? Parse(byte[] payload)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(
                payload,
                EmbeddedTrustedKeyStore.JsonOptions);
            return manifest is
            {
                SchemaVersion: 1,
                Id.Length: > 0,
                Sequence: > 0,
                Package: { Url.Length: > 0, Size: >= 0, Sha256.Length: 64 },
            }
                && manifest.Package.Sha256.All(Uri.IsHexDigit)
                && IsInsidePackage(manifest.EntryPoint)
                ? manifest
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A rooted path or a ".." segment could start a file outside the version folder.</summary>
    private static bool IsInsidePackage(string? entryPoint) =>
        !string.IsNullOrWhiteSpace(entryPoint)
            && !Path.IsPathRooted(entryPoint)
            && !entryPoint.Split('/', '\\').Contains("..");
}

public sealed record UpdatePackage(string Url, long Size, string Sha256);
