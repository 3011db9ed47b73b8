/*
 * Scrubs log text by running a fixed series of regex replacements, each swapping every match for
 * the same mask string. Redact applies the specific rules (key-value secrets, token-shaped
 * strings, emails, home paths, IP addresses) before the generic long-token rule, so those spans
 * are already masked when it runs. RedactAndTruncate redacts first and only then cuts the result
 * to a length cap, so the cap is measured on masked text.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Bravely.RevenueCat.Internals;

/// <summary>
/// Redacts secret-shaped substrings from arbitrary log payloads (exception text, RC
/// error responses, breadcrumb fields). Never reverses — once redacted, gone.
/// </summary>
internal static class LogRedaction
{
    private const string Mask = "[redacted]";

    private static readonly RegexOptions Opts =
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
    /// <summary>
    /// Every pattern shares this one-second match timeout; a timeout in any rule makes Redact
    /// return only the mask and discard the whole input.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    private static readonly Regex BearerLike = new(
        @"\b(bearer|token|apikey|api_key|access_token|refresh_token|password|secret|authorization)\b\s*[:=]?\s*(?:(?:bearer|basic)\s+)?[""']?[A-Za-z0-9._\-+/]{6,}={0,2}[""']?",
        Opts, RegexTimeout);

    private static readonly Regex OAuthParams = new(
        @"\b(code|state|nonce|code_verifier|code_challenge|id_token)\b\s*[:=]\s*[""']?[A-Za-z0-9._\-/]{6,}[""']?",
        Opts, RegexTimeout);

    private static readonly Regex JwtLike = new(
        @"\b[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{6,}\b",
        Opts, RegexTimeout);

    private static readonly Regex Email = new(
        @"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\b", Opts, RegexTimeout);

    private static readonly Regex IPv4 = new(
        @"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b",
        Opts, RegexTimeout);

    private static readonly Regex IPv6 = new(
        @"\b(?![0-9]{1,2}(?::[0-9]{1,2})+(?![:\w]))(?:[A-Fa-f0-9]{1,4}:){2,7}[A-Fa-f0-9]{0,4}\b", Opts, RegexTimeout);

    private static readonly Regex HomePath = new(
        @"(?:/Users/[^/\s""']+|/home/[^/\s""']+|[A-Za-z]:\\Users\\[^\\\s""']+)",
        Opts, RegexTimeout);

    /// <summary>
    /// Matches one leading character plus at least 23 more, so any unbroken run of 24 or more
    /// letters, digits, underscores, dollar signs, colons or hyphens.
    /// </summary>
    private static readonly Regex OpaqueBlob = new(
        @"\b[A-Za-z0-9_$:][A-Za-z0-9_$:\-]{23,}\b", Opts, RegexTimeout);

    public static string Redact(string? value)
    {
        // Null becomes an empty string; an empty input is returned as it is.
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        try
        {
            var s = value;
            s = BearerLike.Replace(s, Mask);
            s = OAuthParams.Replace(s, Mask);
            s = JwtLike.Replace(s, Mask);
            s = Email.Replace(s, Mask);
            s = HomePath.Replace(s, Mask);
            s = IPv4.Replace(s, Mask);
            s = IPv6.Replace(s, Mask);
            // Last so the structured rules above get first claim.
            s = OpaqueBlob.Replace(s, Mask);
            return s;
        }
        catch (RegexMatchTimeoutException)
        {
            return Mask;
        }
    }

    /// <summary>Redact and cap length so a runaway response body can't blow up logs.</summary>
    public static string RedactAndTruncate(string? value, int maxLength = 512)
    {
        var redacted = Redact(value);
        // A redacted string of exactly maxLength characters is returned untouched.
        if (redacted.Length <= maxLength) return redacted;
        // For example, 600 redacted characters with the default 512 yield the first 512 plus the
        // 14-character marker, 526 in all, within this capacity.
        var sb = new StringBuilder(maxLength + 16);
        sb.Append(redacted, 0, maxLength);
        sb.Append("...[truncated]");
        return sb.ToString();
    }
}
