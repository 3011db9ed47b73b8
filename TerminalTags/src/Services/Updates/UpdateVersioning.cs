namespace TerminalTags.Services.Updates;

/// <summary>
/// Comparison helpers Velopack has no equivalent for, because its ordering is
/// fixed by policy with AllowVersionDowngrade = false and must never be
/// second-guessed.
/// </summary>
internal static class UpdateVersioning
{
    /// <summary>
    /// Whether two version strings name the same release line while differing
    /// at most in whether a prerelease label is attached — the promoted-beta-to-GA
    /// shape.
    ///
    /// When a beta is promoted to the stable line, beta-era publishing had
    /// already assigned that stable line its final version, so the eventual
    /// stable build carries the beta's version with its prerelease label
    /// stripped: the running 0.9.45-beta.13 meets Stable's offer of
    /// 0.9.45. Build metadata after '+' is ignored on both sides.
    ///
    /// True when both share the same numeric major.minor.patch base and either
    /// side carries no prerelease label, or both carry the same one. Two
    /// different prerelease labels on the same line (0.9.45-beta.1 against
    /// 0.9.45-beta.2) are separate releases, and so is normal numeric ascent
    /// (0.9.48 over 0.9.47).
    /// </summary>
    public static bool SameBase(string? a, string? b)
    {
        // Each side is cut into a base and a label with any build metadata dropped:
        // 0.9.45-beta.13+abc splits into 0.9.45 and beta.13.
        var (aBase, aPre) = Split(a);
        var (bBase, bPre) = Split(b);

        // Only an exact three-part numeric base can match, so empty, malformed or two-part
        // versions never count as the same line.
        if (!IsNumericBase(aBase) || aBase != bBase)
        {
            return false;
        }

        // Same numeric release line: a missing label on either side is the
        // promoted-GA shape, and an identical label is the same release.
        return aPre.Length == 0 || bPre.Length == 0 || aPre == bPre;
    }

    /// <summary>True when <paramref name="b"/> is a three-part, all-digit
    /// major.minor.patch base.</summary>
    private static bool IsNumericBase(string b)
    {
        if (b.Length == 0)
        {
            return false;
        }

        var parts = b.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        foreach (var part in parts)
        {
            if (part.Length == 0)
            {
                return false;
            }

            foreach (var c in part)
            {
                // Only ASCII digits pass; char.IsDigit would also admit other Unicode digits.
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static (string Base, string Pre) Split(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return (string.Empty, string.Empty);
        }

        v = v.Trim();
        var build = v.IndexOf('+');
        if (build >= 0)
        {
            // Build metadata is irrelevant to prerelease classification, and its
            // punctuation must not be mistaken for the prerelease label's own.
            v = v[..build];
        }

        var dash = v.IndexOf('-');
        if (dash < 0)
        {
            // No prerelease label: the whole string is the base.
            return (v, string.Empty);
        }

        // A trailing dash with no label gives an empty base, which IsNumericBase rejects, so
        // "0.9.45-" never matches anything.
        var pre = v[(dash + 1)..];
        return pre.Length == 0
            ? (string.Empty, string.Empty)
            : (v[..dash], pre);
    }
}
