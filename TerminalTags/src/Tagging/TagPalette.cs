namespace TerminalTags.Tagging;

/// <summary>
/// The 8-row tag palette, in row order: new tags take the next entry,
/// then wrap.
/// </summary>
public static class TagPalette
{
    public const string DefaultAmber = "#D97706";

    public static readonly IReadOnlyList<PaletteEntry> Defaults = new[]
    {
        new PaletteEntry("#3D99E6", "#FFFFFF"),
        new PaletteEntry("#4DBF73", "#FFFFFF"),
        new PaletteEntry("#EB8026", "#FFFFFF"),
        new PaletteEntry("#C73D3D", "#FFFFFF"),
        new PaletteEntry("#944DB8", "#FFFFFF"),
        new PaletteEntry("#E0BF0D", "#FFFFFF"),
        new PaletteEntry("#E6618C", "#FFFFFF"),
        new PaletteEntry("#1AADA6", "#FFFFFF"),
    };

    /// <summary>
    /// volatile makes a palette installed on one thread visible to readers on other threads.
    /// Readers take one local copy so that Count and indexing see the same list.
    /// </summary>
    private static volatile IReadOnlyList<PaletteEntry> _active = Defaults;

    /// <summary>
    /// The active palette (the customized rows once applied; Defaults
    /// before that). NextEntry/NextColor/EntryAfter all read through this.
    /// </summary>
    public static IReadOnlyList<PaletteEntry> Active => _active;

    /// <summary>
    /// Installs a (customized) palette; null/empty or all-invalid input
    /// falls back to Defaults. Entries whose bg is not a parseable hex
    /// are skipped.
    /// </summary>
    public static void SetActivePalette(IEnumerable<PaletteEntry>? entries)
    {
        // Only bg is validated here. Text is kept as given.
        var normalized = entries?.Where(e => TryParseHex(e.Bg, out _, out _, out _)).ToArray();
        _active = normalized is { Length: > 0 } ? normalized : Defaults;
    }

    /// <summary>The palette entry a new tag gets, given how many tags exist.</summary>
    public static PaletteEntry NextEntry(int existingCount)
    {
        var palette = _active;
        // Negative counts are clamped so that the modulo can never yield a negative index.
        if (existingCount < 0)
            existingCount = 0;

        return palette[existingCount % palette.Count];
    }

    /// <summary>The "#RRGGBB" a new tag gets (cycles the active palette).</summary>
    public static string NextColor(int existingCount)
        => NextEntry(existingCount).Bg;

    /// <summary>
    /// The next palette entry after the one whose bg equals currentBg
    /// (case-insensitive); falls back to the first entry for custom bgs.
    /// </summary>
    public static PaletteEntry EntryAfter(string currentBg)
    {
        var palette = _active;
        for (var i = 0; i < palette.Count; i++)
        {
            if (string.Equals(palette[i].Bg, currentBg, StringComparison.OrdinalIgnoreCase))
                return palette[(i + 1) % palette.Count];
        }

        // A bg that is not in the palette, such as a custom color, restarts the cycle at entry 0.
        return palette[0];
    }

    /// <summary>Parses "#RRGGBB" or "#RGB" to a 0..255 triple; false on junk.</summary>
    public static bool TryParseHex(string? hex, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (string.IsNullOrWhiteSpace(hex))
            return false;

        var span = hex.AsSpan().Trim();
        if (span.Length > 0 && span[0] == '#')
            span = span[1..];

        if (span.Length == 3)
        {
            if (!IsHex(span[0]) || !IsHex(span[1]) || !IsHex(span[2]))
                return false;

            // A nibble times 17 repeats the digit: "#A3F" gives 0xAA, 0x33, 0xFF.
            r = (byte)(Hex(span[0]) * 17);
            g = (byte)(Hex(span[1]) * 17);
            b = (byte)(Hex(span[2]) * 17);
            return true;
        }

        if (span.Length == 6)
        {
            for (var i = 0; i < 6; i++)
            {
                if (!IsHex(span[i]))
                    return false;
            }

            // Each pair is high nibble times 16 plus low nibble: "D9" gives 13*16+9 = 217.
            r = (byte)(Hex(span[0]) * 16 + Hex(span[1]));
            g = (byte)(Hex(span[2]) * 16 + Hex(span[3]));
            b = (byte)(Hex(span[4]) * 16 + Hex(span[5]));
            return true;
        }

        return false;
    }

    /// <summary>"#RRGGBB" to an X11 0x00RRGGBB pixel; amber on bad input.</summary>
    public static uint ToXPixel(string? hex)
    {
        // DefaultAmber always parses, so bad input still yields a valid pixel. For example,
        // "#D97706" gives 0x00D97706.
        if (!TryParseHex(hex, out var r, out var g, out var b))
            TryParseHex(DefaultAmber, out r, out g, out b);

        return ((uint)r << 16) | ((uint)g << 8) | b;
    }

    private static bool IsHex(char c) => c is >= '0' and <= '9' or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');

    /// <summary>
    /// Only called after IsHex succeeds, so the default arm only ever sees 'A' to 'F'.
    /// </summary>
    private static int Hex(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        _ => c - 'A' + 10,
    };
}
