namespace TerminalTags.Diagnostics;

/// <summary>
/// Local display-side email masking.
///
/// Contract: <c>"user.name@example.com"</c> → <c>"u****@example.com"</c>. Keeps the first character of the
/// local part; hides the rest; keeps the full domain.
/// </summary>
internal static class EmailMasking
{
    public static string Mask(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "(unknown)";
        var trimmed = email.Trim();
        var atIndex = trimmed.IndexOf('@');
        // No '@', '@' first, or '@' last all mask to "****" with no domain shown.
        if (atIndex <= 0 || atIndex == trimmed.Length - 1) return "****";
        var local = trimmed[..atIndex];
        var domain = trimmed[(atIndex + 1)..];
        var first = local[0];
        return $"{first}****@{domain}";
    }
}
