using System.Text.RegularExpressions;

namespace TerminalTags.Diagnostics;

/// <summary>
/// Client-side redaction for diagnostic-log lines, so the local buffer shown to the user is
/// already scrubbed.
/// </summary>
public static partial class LogRedaction
{
    /// <summary>Matches <c>key=value</c> or <c>key: value</c> where key is a known secret name.</summary>
    [GeneratedRegex(@"(?i)\b(bearer|authorization|token|cookie|secret|password|apikey|api_key|refresh_token|access_token|set-cookie)\b\s*[:=]\s*(?:bearer\s+)?\S+")]
    private static partial Regex KeyedSecretRegex();

    /// <summary>Matches a JWT (three base64url segments separated by dots).</summary>
    [GeneratedRegex(@"\b[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b")]
    private static partial Regex JwtRegex();

    /// <summary>Loose match for an opaque blob 24+ characters long.</summary>
    [GeneratedRegex(@"\b[A-Za-z0-9+/_-]{24,}={0,2}\b")]
    private static partial Regex OpaqueBlobRegex();

    /// <summary>Match <c>local@domain.tld</c>.</summary>
    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailRegex();

    /// <summary>IPv4 with optional port.</summary>
    [GeneratedRegex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}(:\d{1,5})?\b")]
    private static partial Regex Ipv4Regex();

    /// <summary>Loose IPv6 (3+ groups of hex separated by colons).</summary>
    [GeneratedRegex(@"\b(?![0-9]{1,2}(?::[0-9]{1,2})+(?![:\w]))(?:[A-Fa-f0-9]{1,4}:){2,}[A-Fa-f0-9]{1,4}\b")]
    private static partial Regex Ipv6Regex();

    /// <summary>Unix home/system absolute paths starting with /home, /Users, /root, /var, /tmp, /mnt, /media, /opt, /srv.</summary>
    [GeneratedRegex(@"(?<![\w./])/(?:home|Users|root|var|tmp|mnt|media|opt|srv)(?:/[^\s:""']*)?")]
    private static partial Regex AbsPathRegex();

    /// <summary>Windows-style path under <c>C:\Users\</c>.</summary>
    [GeneratedRegex(@"(?i)[A-Z]:\\Users\\[^\\\s:""']+(?:\\[^\s:""']*)?")]
    private static partial Regex WinUserPathRegex();

    public static string Redact(string line)
    {
        if (string.IsNullOrEmpty(line)) return string.Empty;
        var result = line;
        // Keeps only the key and rewrites the separator to '=', e.g. "token: abc" →
        // "token=<redacted>".
        result = KeyedSecretRegex().Replace(result, m => m.Value.Split([':', '='], 2)[0] + "=<redacted>");
        // JWTs are replaced before the opaque-blob pass so they get the more specific placeholder.
        result = JwtRegex().Replace(result, "<redacted-token>");
        // Emails are masked before the IP and blob passes so a domain is not misread as something
        // else.
        result = EmailRegex().Replace(result, m => EmailMasking.Mask(m.Value));
        result = Ipv4Regex().Replace(result, "<redacted-ip>");
        result = Ipv6Regex().Replace(result, "<redacted-ip>");
        result = OpaqueBlobRegex().Replace(result, "<redacted>");
        // Windows paths go first; the Unix pattern's lookbehind keeps it from matching inside
        // already-replaced text or relative paths.
        result = WinUserPathRegex().Replace(result, "<redacted-path>");
        result = AbsPathRegex().Replace(result, "<redacted-path>");
        return result;
    }
}
