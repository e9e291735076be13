using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObraBex.Core.Security;

/// <summary>
/// A signed document as published: <c>{"payload": base64 of the UTF-8 JSON document,
/// "signature": base64 ECDSA P-256 SHA-256 signature of those payload bytes}</c>. Only a payload
/// that the trusted publisher key signed is ever handed on.
/// </summary>
public sealed record SignedEnvelope(
    [property: JsonPropertyName("payload")] string? Payload,
    [property: JsonPropertyName("signature")] string? Signature)
{
    /// <summary>
    /// The publisher's public key (SubjectPublicKeyInfo, base64). This is the stand-in publisher's,
    /// whose private half is <c>stubs/publisher-key.pem</c>; a deployment replaces it with its own.
    /// </summary>
    private const string TrustedPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEg+mW18TKoa4yq50XAFRwmZzb8NFxCiQDZAf4nx+3VJEjGHKCFU3zjZRi4MuPRKBxd/ugf0tw+w6KQMtLjux0jg==";

    /// <summary>
    /// Checks the envelope against the trusted key. On success <paramref name="payload"/> is the
    /// signed JSON document; otherwise <paramref name="error"/> says, for a person, why it was refused.
    /// </summary>
    public static bool TryOpen(string json, out string payload, out string error)
    {
        payload = string.Empty;
        SignedEnvelope? envelope;
        try
        {
            envelope = string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize(json, SecurityJson.Default.SignedEnvelope);
        }
        catch (JsonException)
        {
            envelope = null;
        }

        if (envelope is null || string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
        {
            error = "the document is not a signed envelope";
            return false;
        }

        byte[] data, signature;
        try
        {
            data = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException)
        {
            error = "the signed envelope is not valid base64";
            return false;
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(TrustedPublicKey), out _);
        if (!key.VerifyData(data, signature, HashAlgorithmName.SHA256))
        {
            error = "the signature does not match the trusted publisher key";
            return false;
        }

        try
        {
            payload = new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            error = "the signed payload is not UTF-8 text";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
