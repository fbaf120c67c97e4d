/*
 * Loads a JSON resource embedded in the assembly and turns it into a map from key id to
 * SubjectPublicKeyInfo bytes for trusted update keys. Load reads the resource and hands its text
 * to Parse. Parse deserializes the text strictly, rejects blank or repeated ids, then checks that
 * each key imports as a 256-bit ECDSA key. Decode failures end as InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LastHope.Bootstrapper.Configuration;

public static class EmbeddedTrustedKeyStore
{
    private const string ResourceName =
        "LastHope.Bootstrapper.trusted-update-keys.json";

    /// <summary>
    /// Web defaults name properties in camelCase. With case-sensitive matching and unknown or
    /// repeated properties disallowed, "schemaVersion" binds but "SchemaVersion" throws
    /// JsonException.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(
        JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static IReadOnlyDictionary<string, byte[]> Load()
    {
        using var stream = typeof(EmbeddedTrustedKeyStore).Assembly
            .GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException(
                "The embedded trusted-key resource is missing.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    public static IReadOnlyDictionary<string, byte[]> Parse(string json)
    {
        try
        {
            var document = JsonSerializer.Deserialize<TrustedKeyDocument>(
                json,
                JsonOptions);
            if (document is null ||
                document.SchemaVersion != 1 ||
                document.Keys is null)
            {
                throw new InvalidDataException(
                    "The trusted-key document is invalid.");
            }

            // Ids compare ordinally, so "a" and "A" are distinct. A repeated id makes TryAdd fail
            // and rejects the whole document before any key is decoded.
            var spki = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in document.Keys)
            {
                if (string.IsNullOrWhiteSpace(entry.KeyId) ||
                    string.IsNullOrWhiteSpace(entry.SubjectPublicKeyInfo) ||
                    !spki.TryAdd(entry.KeyId, entry.SubjectPublicKeyInfo))
                {
                    throw new InvalidDataException(
                        "The trusted-key document contains invalid or duplicate ids.");
                }
            }

            var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var (keyId, encoded) in spki)
            {
                var bytes = Convert.FromBase64String(encoded);
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(bytes, out var consumed);
                // Trailing bytes after the SPKI structure leave consumed below the array length,
                // so they are rejected along with any key whose size is not 256.
                if (consumed != bytes.Length || key.KeySize != 256)
                {
                    throw new InvalidDataException(
                        "A trusted update key is not ECDSA P-256.");
                }
                result.Add(keyId, bytes);
            }
            return result;
        }
        catch (Exception exception) when (
            exception is JsonException or FormatException or
                CryptographicException or ArgumentException)
        {
            // Only these exception types are wrapped. The InvalidDataException thrown above is not
            // matched and passes through unchanged, and bad Base64 arrives here as
            // FormatException.
            throw new InvalidDataException(
                "The embedded trusted-key document cannot be decoded.",
                exception);
        }
    }

    private sealed record TrustedKeyDocument(
        int SchemaVersion,
        TrustedKeyEntry[] Keys);

    private sealed record TrustedKeyEntry(
        string KeyId,
        string SubjectPublicKeyInfo);
}
