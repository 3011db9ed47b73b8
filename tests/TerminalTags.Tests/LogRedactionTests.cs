/*
 * Checks LogRedaction and EmailMasking against exact expected strings.
 */
using TerminalTags.Diagnostics;
using Xunit;

namespace TerminalTags.Tests;

public class LogRedactionTests
{
    [Fact]
    public void Secrets_emails_addresses_and_paths_are_scrubbed()
    {
        var line = LogRedaction.Redact(
            "refresh_token: abc123 for jane.doe@example.com at 10.0.0.1:8080 in /home/jane/.config/x eyJhbGciOi.eyJzdWIiOi.c2lnbmF0dXJl");
        // "key: value" becomes key=<redacted> and the email keeps its first letter and domain. The
        // IP with its port, the home path and the three-part dotted token each become a marker.
        Assert.Equal("refresh_token=<redacted> for j****@example.com at <redacted-ip> in <redacted-path> <redacted-token>", line);
        // A time such as 12:34:56 is left alone, while the whole "Bearer x9" value after
        // Authorization is hidden.
        Assert.Equal("at 12:34:56 Authorization=<redacted>", LogRedaction.Redact("at 12:34:56 Authorization: Bearer x9"));
    }

    /// <summary>
    /// An address with nothing before the @ masks to four stars, and a blank one becomes
    /// "(unknown)".
    /// </summary>
    [Theory]
    [InlineData("user.name@example.com", "u****@example.com")]
    [InlineData("@example.com", "****")]
    [InlineData("  ", "(unknown)")]
    public void Email_keeps_first_letter_and_domain(string email, string expected)
        => Assert.Equal(expected, EmailMasking.Mask(email));
}
