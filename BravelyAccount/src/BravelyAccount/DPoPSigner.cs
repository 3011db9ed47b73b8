using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BravelyAccount.Internal;

namespace BravelyAccount;

/// <summary>
/// The device's P-256 key that binds the session to this install (RFC 9449 DPoP): each identity
/// request carries a signed proof in the DPoP header. Stored as an EC private key under dpop.key.v1.
/// </summary>
public sealed class DPoPSigner : IDisposable
{
    internal const string StorageKey = "dpop.key.v1";

    private readonly ECDsa key;
    private readonly string x;
    private readonly string y;

    public DPoPSigner()
        : this(ECDsa.Create(ECCurve.NamedCurves.nistP256))
    {
    }

    private DPoPSigner(ECDsa key)
    {
        this.key = key;
        var q = key.ExportParameters(false).Q;
        x = PKCE.Base64UrlEncode(q.X);
        y = PKCE.Base64UrlEncode(q.Y);
        // RFC 7638 thumbprint: the required members in lexical order, no spaces.
        JktThumbprint = PKCE.Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{x}\",\"y\":\"{y}\"}}")));
    }

    public string JktThumbprint { get; }

    /// <summary>A stored key that cannot be read is replaced by a new one.</summary>
    public static async Task<DPoPSigner> LoadOrCreateAsync(IBravelyStorage storage, CancellationToken ct = default)
    {
        var stored = await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false);
        if (stored != null)
        {
            try { return FromStoredKey(stored); }
            catch (CryptographicException) { }
        }
        var signer = new DPoPSigner();
        await storage.SetSecretAsync(StorageKey, signer.key.ExportECPrivateKey(), ct).ConfigureAwait(false);
        return signer;
    }

    public static DPoPSigner FromStoredKey(byte[] keyBytes)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportECPrivateKey(keyBytes, out _);
            return new DPoPSigner(key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>A proof for one request; with an access token it also carries ath, the token's hash.</summary>
    internal string CreateProof(HttpMethod method, Uri uri, string? accessToken)
    {
        var header = Json(w =>
        {
            w.WriteString("typ", "dpop+jwt");
            w.WriteString("alg", "ES256");
            w.WriteStartObject("jwk");
            w.WriteString("kty", "EC");
            w.WriteString("crv", "P-256");
            w.WriteString("x", x);
            w.WriteString("y", y);
            w.WriteEndObject();
        });
        var payload = Json(w =>
        {
            w.WriteString("jti", Guid.NewGuid().ToString("N"));
            w.WriteString("htm", method.Method);
            w.WriteString("htu", uri.GetLeftPart(UriPartial.Path));
            w.WriteNumber("iat", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (accessToken != null)
                w.WriteString("ath", PKCE.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken))));
        });
        var signingInput = PKCE.Base64UrlEncode(header) + "." + PKCE.Base64UrlEncode(payload);
        var signature = key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + PKCE.Base64UrlEncode(signature);
    }

    private static byte[] Json(Action<Utf8JsonWriter> write)
    {
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            write(w);
            w.WriteEndObject();
        }
        return buffer.ToArray();
    }

    public void Dispose() => key.Dispose();
}
