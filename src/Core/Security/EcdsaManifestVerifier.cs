using System.Security.Cryptography;
using System.Text.Json;
using LastHope.Bootstrapper.Configuration;

namespace LastHope.Bootstrapper.Core.Security;

/// <summary>
/// Checks the signed envelope {keyId, payload, signature} against the embedded trusted keys, so
/// nothing in the payload is read before its signature holds.
/// </summary>
public sealed class EcdsaManifestVerifier
{
    private readonly IReadOnlyDictionary<string, byte[]> _trustedKeys;

    public EcdsaManifestVerifier(IReadOnlyDictionary<string, byte[]> trustedKeys)
    {
        _trustedKeys = trustedKeys;
    }

    /// <summary>
    /// Returns the payload bytes, or null when the envelope is malformed, its keyId is not trusted
    /// or the DER-encoded P-256 SHA-256 signature does not match the payload.
    /// </summary>
    public byte[]? Verify(byte[] envelopeJson)
    {
        byte[] payload;
        byte[] signature;
        string keyId;
        try
        {
            // The envelope is read as strictly as the trusted-key document.
            var envelope = JsonSerializer.Deserialize<SignedEnvelope>(
                envelopeJson,
                EmbeddedTrustedKeyStore.JsonOptions);
            if (envelope is not { KeyId: not null, Payload: not null, Signature: not null })
            {
                return null;
            }

            keyId = envelope.KeyId;
            payload = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            return null;
        }

        if (!_trustedKeys.TryGetValue(keyId, out var subjectPublicKeyInfo))
        {
            return null;
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
        return key.VerifyData(
            payload,
            signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence)
            ? payload
            : null;
    }

    private sealed record SignedEnvelope(string KeyId, string Payload, string Signature);
}
