/*
 * Checks the embedded trusted key store. Load must return exactly one key: the public half of
 * update-signing-key.pem, found next to the test binaries. Parse must throw InvalidDataException
 * for each malformed document.
 */
using System.Security.Cryptography;
using LastHope.Bootstrapper.Configuration;

namespace LastHope.Bootstrapper.Tests;

public sealed class TrustedKeyStoreTests
{
    /// <summary>
    /// A fresh random P-256 public key, in SubjectPublicKeyInfo form and base64, gives the
    /// duplicate-key case valid key material.
    /// </summary>
    private static readonly string P256 = Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo());

    [Fact]
    public void Load_ReadsTheEmbeddedDevelopmentKey()
    {
        using var signingKey = ECDsa.Create();
        signingKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-signing-key.pem")));

        var keys = EmbeddedTrustedKeyStore.Load();

        // Compares the DER public key derived from the PEM file with the single loaded key's
        // bytes.
        Assert.Equal(signingKey.ExportSubjectPublicKeyInfo(), Assert.Single(keys).Value);
    }

    [Theory]
    [InlineData("""{"schemaVersion":2,"keys":[]}""")]
    [InlineData("""{"schemaVersion":1,"keys":[],"extra":1}""")]
    [InlineData("""{"schemaVersion":1,"keys":[{"keyId":"a","subjectPublicKeyInfo":"P256"},{"keyId":"a","subjectPublicKeyInfo":"P256"}]}""")]
    [InlineData("""{"schemaVersion":1,"keys":[{"keyId":"a","subjectPublicKeyInfo":"not base64"}]}""")]
    [InlineData("""{"schemaVersion":1,"keys":[{"keyId":"a","subjectPublicKeyInfo":"P384"}]}""")]
    public void Parse_RefusesABadDocument(string json)
    {
        // The "P256" and "P384" placeholders become real base64 keys. Each case breaks one rule:
        // schema version 2, an unknown property, a repeated keyId, text that is not base64, and a
        // P-384 key.
        var document = json
            .Replace("P256", P256)
            .Replace("P384", Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP384).ExportSubjectPublicKeyInfo()));

        Assert.Throws<InvalidDataException>(() => EmbeddedTrustedKeyStore.Parse(document));
    }
}
