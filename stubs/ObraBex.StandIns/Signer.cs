// Stands in for the pack publisher's signing pipeline: signs documents with stubs/publisher-key.pem,
// whose public half the launcher's SignedEnvelope trusts.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObraBex.StandIns;

/// <summary>Wraps JSON documents in the signed envelope the launcher opens.</summary>
public sealed class Signer : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create();

    public Signer(string pemPath) => _key.ImportFromPem(File.ReadAllText(pemPath));

    /// <summary>The key beside the program, copied there from <c>stubs/publisher-key.pem</c>.</summary>
    public static string DefaultKeyPath => Path.Combine(AppContext.BaseDirectory, "publisher-key.pem");

    /// <summary><c>{"payload": base64 of the UTF-8 JSON, "signature": base64 ECDSA P-256 SHA-256}</c>.</summary>
    public string Sign(string payloadJson)
    {
        var data = Encoding.UTF8.GetBytes(payloadJson);
        var signature = _key.SignData(data, HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["payload"] = Convert.ToBase64String(data),
            ["signature"] = Convert.ToBase64String(signature),
        });
    }

    public void Dispose() => _key.Dispose();
}
