using System.Security.Cryptography;
using System.Text;

namespace BravelyAccount.Internal;

/// <summary>RFC 7636 code verifier and S256 challenge, and the random OAuth state.</summary>
internal static class PKCE
{
    private const string Unreserved = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

    /// <summary>RFC 7636 allows 43 to 128 characters from the unreserved set.</summary>
    public static string GenerateCodeVerifier(int length) =>
        RandomNumberGenerator.GetString(Unreserved, Math.Clamp(length, 43, 128));

    public static string ComputeCodeChallenge(string codeVerifier) =>
        Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));

    public static string GenerateState(int byteCount) =>
        Base64UrlEncode(RandomNumberGenerator.GetBytes(byteCount));

    public static string Base64UrlEncode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
