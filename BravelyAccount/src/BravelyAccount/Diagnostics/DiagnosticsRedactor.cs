using System.Globalization;
using System.Text.RegularExpressions;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// Full precedence chain: paths, quotes, <c>Key:</c>, URLs, names, secrets, generic runs.
/// </summary>
public static class DiagnosticsRedactor
{
    /// <summary>
    /// Inputs longer than this are cut before any pattern runs, which bounds the work done by every
    /// regex on one line.
    /// </summary>
    public const int MaxLineLength = 4096;

    private const string DocMedia =
        "pdf|docx?|xlsx?|pptx?|odt|ods|odp|rtf|txt|md|markdown|csv|tsv|pages|numbers|key|epub" +
        "|png|jpe?g|gif|heic|heif|webp|tiff?|bmp|svg" +
        "|mov|mp4|m4v|mkv|webm|avi|mp3|m4a|wav|aac|flac|ogg|opus|caf|aiff?";

    /// <summary>
    /// Every pattern shares this limit; a timeout anywhere makes Redact return "&lt;redacted&gt;"
    /// for the whole line instead of partial output.
    /// </summary>
    internal static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    private static Regex R(string pattern, RegexOptions options = RegexOptions.None) =>
        new(pattern, options, MatchTimeout);

    internal static readonly Regex DocEnd =
        R($@"\.(?:{DocMedia})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Group 1 is the subpath after a fixed prefix. It ends at end of text, a closing quote,
    /// bracket or separator, or before a following key= field; the second branch matches the bare
    /// prefix when no path character follows.
    /// </summary>
    internal const string FixedTail = @"(?:((?:[\\/][A-Za-z0-9._-]+)+)" +
        @"(?=$|[""'),;\]}]|\s+[A-Za-z_][A-Za-z0-9_.-]*=)" +
        @"|(?![A-Za-z0-9._\\/-]))";

    // WINDOWS / UNC / POSIX / TILDE / URL. The tails stop before the start of a following log
    // field (whitespace followed by a key and '='), so a POSIX anchor preceded by '=' or '"'
    // does not swallow the rest of an unquoted value.
    private static readonly Regex[] Paths =
    [
        R(@"(?<![A-Za-z0-9_])[A-Za-z]:[\\/](?:(?!\s+[A-Za-z_][A-Za-z0-9_.-]*=)[^\r\n""])*"),
        R(@"\\\\[A-Za-z0-9._$-]+\\(?:(?!\s+[A-Za-z_][A-Za-z0-9_.-]*=)[^\r\n""])*"),
        R(@"(?<![A-Za-z0-9_.~/\\-])/(?:Users|home|root|Volumes|private|var|tmp|mnt|media|opt|srv|storage|sdcard|data|run)" +
          @"(?![A-Za-z0-9_-])(?:(?!\s+[A-Za-z_][A-Za-z0-9_.-]*=)[^\r\n""])*"),
        R(@"(?<![A-Za-z0-9_.~/\\-])~[\\/](?:(?!\s+[A-Za-z_][A-Za-z0-9_.-]*=)[^\r\n""])*"),
        R(@"(?:file|content)://(?:(?!\s+[A-Za-z_][A-Za-z0-9_.-]*=)[^\r\n""])*"),
    ];

    // QUOTE PAIRS. [^\r\n] sees one logical line only.
    private static readonly (Regex R, string Value)[] Quotes =
    [
        (R(@"“[^\r\n]*”"), "“<redacted>”"),
        // A verbatim ’ directly followed by a letter is an apostrophe, not a closing quote
        // ("<it's> done" must not swallow the field that follows). Both forms are excluded.
        (R(@"‘[^\r\n]*(?:(?<![A-Za-z])’|’(?![A-Za-z]))"), "‘<redacted>’"),
        (R(@"«[^\r\n]*»"), "«<redacted>»"),
        (R(@"„[^\r\n]*“"), "„<redacted>“"),
        (R(@"「[^\r\n]*」"), "「<redacted>」"),
        (R(@"""[^\r\n]*"""), @"""<redacted>"""),
        (R(@"(?:(?<![A-Za-z])'|'(?![A-Za-z]))[^\r\n]*(?:(?<![A-Za-z])'|'(?![A-Za-z]))"), "'<redacted>'"),
    ];

    /// <summary>
    /// Everything after "Key: " to the end of the line is replaced, so later passes never see that
    /// value.
    /// </summary>
    private static readonly Regex KeyLine = R(@"(?<![A-Za-z])Key: [^\r\n]*");
    /// <summary>
    /// Groups: 1 scheme, 2 host, 3 port, 4 path, query or fragment. Userinfo before '@' is matched
    /// but not captured, so it is dropped from the output.
    /// </summary>
    private static readonly Regex Url = R(@"(?<![A-Za-z0-9_])((?:https?|wss?)://)(?:[^\s/?#@""'<>]+@)?" +
                                          @"([A-Za-z0-9.-]+)(:[0-9]{1,5})?([/?#][^\s""'<>]*)?");
    private static readonly Regex BravelyHost = R(@"(?:^|\.)(?:service\.example|portal\.example|mirror\.example)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only all-lowercase letter and hyphen segments survive; digits, capitals or dots turn a
    /// segment into "&lt;id&gt;".
    /// </summary>
    private static readonly Regex SegmentOk = R(@"^[a-z-]+$");
    private static readonly Regex QueryOrFragment = R(@"[?#]");

    /// <summary>
    /// Groups 1 and 2 keep the delimiter and its leading whitespace, so "file=report.pdf" becomes
    /// "file=&lt;name&gt;" and "x: My Notes.docx" keeps "x: ".
    /// </summary>
    private static readonly Regex Name = R(
        @"(^|[:=(\[{,;>])(\s*)[^:=(\[{,;>\r\n]*?\.(?:" + DocMedia + @")(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    // SECRETS: anchor included, so the budget measures the leading keyword too.
    private static readonly (Regex R, string Value)[] Secrets =
    [
        (R(@"(?<![A-Za-z0-9_])bit_[a-z2-7]{32}(?![A-Za-z0-9_])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "<redacted>"),
        (R(@"(?<![A-Za-z0-9_])(bearer|basic)\s+[A-Za-z0-9._~+/=-]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "$1 <redacted>"),
        (R(@"(?<![A-Za-z0-9_])([A-Za-z0-9_-]*(?:token|secret|password|passwd|pwd|apikey|api_key|" +
           @"authorization|cookie|bearer)|bas|code)" +
           @"\s*[:=]\s*(?!(?:bearer|basic)\s)[^\s,;&]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "$1=<redacted>"),
        (R(@"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*"), "<jwt>"),
        (R(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}"), "<email>"),
        (R(@"(?<![0-9.])(?:[0-9]{1,3}\.){3}[0-9]{1,3}(?::[0-9]{1,5})?(?!\.?[0-9])"), "<ip>"),
        (R(@"(?<![0-9A-Za-z:.])(?=[0-9A-Fa-f:]*[0-9A-Fa-f])" +
           @"(?:(?:[0-9A-Fa-f]{1,4}:){7}[0-9A-Fa-f]{1,4}" +
           @"|(?:[0-9A-Fa-f]{1,4}:){0,6}(?:[0-9A-Fa-f]{1,4})?::(?:[0-9A-Fa-f]{1,4}:){0,6}[0-9A-Fa-f]{0,4})" +
           @"(?![0-9A-Za-z:])"), "<ip>"),
        (R(@"(?<![0-9A-Fa-f:-])(?:[0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}(?![0-9A-Fa-f:-])"), "<mac>"),
    ];

    // GENERIC RUNS: anchored; <redacted> only when the match contains a digit, + or =.
    private static readonly Regex Run = R(@"(?<![A-Za-z0-9+/_-])[A-Za-z0-9+/_-]{24,}={0,2}(?![A-Za-z0-9+/_=-])");
    /// <summary>
    /// Runs of letters alone are kept, so long identifiers without digits, '+' or '=' survive.
    /// </summary>
    private static readonly Regex RunSecret = R(@"[0-9+=]");

    /// <summary>
    /// Private-use characters mark slots that hold fixed-path tails while the other passes run;
    /// they are restored last.
    /// </summary>
    private const char SlotOpen = '\uE000', SlotClose = '\uE001';
    private static readonly Regex SlotRestore = R(SlotOpen + @"([0-9]+)" + SlotClose);

    /// <summary>Redact one log string. No throw, no hang, idempotent.</summary>
    public static string Redact(string text, RedactionContext context)
    {
        // Empty and null both give an empty string, and this happens before the context check, so
        // a null context is not reported for empty text.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            return RedactCore(Cut(text), context);
        }
        catch (RegexMatchTimeoutException)
        {
            return "<redacted>";
        }
    }

    // Cut at MaxLineLength without splitting a surrogate pair.
    private static string Cut(string text)
    {
        if (text.Length <= MaxLineLength) return text;
        int k = MaxLineLength;
        // If the last kept char is a high surrogate its low half would be cut off, so one char
        // less is kept; the result may then be 4095 chars.
        if (char.IsHighSurrogate(text[k - 1])) k--;
        return text[..k];
    }

    private static string RedactCore(string s, RedactionContext context)
    {
        // Slot markers already present in the input are neutralised first.
        if (s.Contains(SlotOpen) || s.Contains(SlotClose))
            s = s.Replace(SlotOpen, '�').Replace(SlotClose, '�');

        List<string> slots = [];
        foreach (var (fixedPath, regex) in context.FixedPatterns)
        {
            // A tail ending in a document or media extension is left as it is, so the later path
            // and name passes redact it instead of restoring it.
            s = regex.Replace(s, m =>
            {
                var tail = m.Groups[1].Success ? m.Groups[1].Value : string.Empty;
                if (tail.Length > 0 && DocEnd.IsMatch(tail)) return m.Value;
                slots.Add(fixedPath + tail);
                // The first fixed match becomes marker+"0"+marker, the second marker+"1"+marker,
                // and so on.
                return SlotOpen + (slots.Count - 1).ToString(CultureInfo.InvariantCulture) + SlotClose;
            });
        }

        // Order matters: paths and quotes are removed before URL, name and secret passes, so those
        // passes only see what remains.
        foreach (var regex in Paths) s = regex.Replace(s, "<path>");
        foreach (var (regex, value) in Quotes) s = regex.Replace(s, value);
        s = KeyLine.Replace(s, "Key: <redacted>");
        s = Url.Replace(s, UrlReplacement);
        s = Name.Replace(s, m => m.Groups[1].Value + m.Groups[2].Value + "<name>");
        foreach (var (regex, value) in Secrets) s = regex.Replace(s, value);
        s = Run.Replace(s, m => RunSecret.IsMatch(m.Value) ? "<redacted>" : m.Value);
        // User word patterns run last and can also match text produced by earlier replacements.
        foreach (var (regex, value) in context.WordPatterns) s = regex.Replace(s, value);

        // Slot restore is an observed tail value, never a replacement result or a user pattern.
        if (slots.Count > 0)
        {
            // A marker whose number does not index a stored slot becomes "<path>" rather than
            // throwing.
            s = SlotRestore.Replace(s, m =>
                int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index)
                    && index < slots.Count ? slots[index] : "<path>");
        }
        return s;
    }

    // URL BODY RULE: no path -> as-is; unknown host -> '<host>/<redacted>'; known host ->
    // keep lowercase segments, '<id>' for the rest, query+fragment become '?<redacted>'.
    private static string UrlReplacement(Match m)
    {
        var scheme = m.Groups[1].Value;
        var host = m.Groups[2].Value;
        var port = m.Groups[3].Value;
        var rest = m.Groups[4].Value;
        // A URL with no path, query or fragment keeps its host and port even for unknown hosts.
        if (rest.Length == 0) return scheme + host + port;
        if (!BravelyHost.IsMatch(host)) return scheme + host + port + "/<redacted>";
        // For "/a/B7?x=1#f", cut is "/a/B7" and tail is "?<redacted>"; the output ends in
        // "/a/<id>?<redacted>".
        var cut = QueryOrFragment.Split(rest, 2)[0];
        var tail = QueryOrFragment.IsMatch(rest) ? "?<redacted>" : string.Empty;
        var sb = new System.Text.StringBuilder(scheme.Length + host.Length + rest.Length + 16);
        sb.Append(scheme).Append(host).Append(port);
        // The leading '/' gives an empty first segment, which is kept, so the path separator is
        // preserved.
        var segments = cut.Split('/');
        for (var i = 0; i < segments.Length; i++)
        {
            if (i > 0) sb.Append('/');
            var seg = segments[i];
            sb.Append(seg.Length == 0 || SegmentOk.IsMatch(seg) ? seg : "<id>");
        }
        return sb.Append(tail).ToString();
    }
}
