using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravelyAccount.Diagnostics;

/// <summary>One breadcrumb that survived <see cref="BreadcrumbFilter.Filter"/>: the cleaned name plus
/// whatever allow-listed properties passed, and how many properties dropped. Nothing here is yet
/// redacted or trimmed - the consent sheet shows exactly this, then <c>Render</c> turns it into the
/// message text.</summary>
public sealed class FilteredBreadcrumb
{
    internal FilteredBreadcrumb(string name, IReadOnlyList<KeyValuePair<string, object>> props, int dropped, int other)
    { Name = name; Props = props; Dropped = dropped; Other = other; }

    public string Name { get; }
    public IReadOnlyList<KeyValuePair<string, object>> Props { get; }
    /// <summary>Properties dropped for being unknown, denied, or over the cap.</summary>
    public int Dropped { get; }
    /// <summary>How many string properties were kept but set to <c>other</c>.</summary>
    public int Other { get; }

    /// <summary>The breadcrumb's own text - name then <c>key=value</c> - before redaction and trimming.
    /// The sheet shows this and the redacted version of it.</summary>
    public string BaseMessage
    {
        get
        {
            var b = new System.Text.StringBuilder(Name);
            foreach (var (k, v) in Props)
                b.Append(' ').Append(k).Append('=').Append(BreadcrumbFilter.FormatValue(v));
            return b.ToString();
        }
    }

    /// <summary>Same name and same properties - what an adjacent breadcrumb has to be to join it in
    /// the <c>(xN)</c> run the transport sends.</summary>
    public bool SameAs(FilteredBreadcrumb other)
    {
        // Props are stored in ordinal key order, so an index-by-index comparison is enough to
        // decide equality.
        if (!string.Equals(Name, other.Name, System.StringComparison.Ordinal) || Props.Count != other.Props.Count) return false;
        for (int i = 0; i < Props.Count; i++)
        {
            if (!string.Equals(Props[i].Key, other.Props[i].Key, System.StringComparison.Ordinal)) return false;
            // object.Equals compares boxed values by type as well, so a long and a double of the
            // same magnitude never join a run.
            if (!object.Equals(Props[i].Value, other.Props[i].Value)) return false;
        }
        return true;
    }
}

/// <summary>Allow-list filter for the diagnostics breadcrumb buffer. The name must be a shaped
/// token else the breadcrumb is rejected outright; only properties with a known key survive, capped
/// at 12; anything else is dropped. The only message text is the fixed <c>name key=value</c> shape
/// from <see cref="FilteredBreadcrumb.BaseMessage"/>, followed by the redactor and a defensive length
/// trim, both of which the caller applies after this.</summary>
public static class BreadcrumbFilter
{
    /// <summary>At most 12 properties per breadcrumb.</summary>
    public const int MaxProps = 12;

    /// <summary>Hard ceiling on the final message: 200 UTF-16 code units.</summary>
    public const int MaxMessage = 200;

    /// <summary>Longest string value a <c>*version*</c> property may carry; a longer or non-semver
    /// value is coerced to <c>other</c>, never dropped.</summary>
    public const int MaxVersionLength = 64;

    private static readonly Regex NamePattern = new(@"\A[a-z][a-z0-9_]{0,63}\z", RegexOptions.CultureInvariant);
    private static readonly Regex KeyPattern = new(@"\A[a-z][a-z0-9_]{0,39}\z", RegexOptions.CultureInvariant);

    // Strict semver: no leading zeros in the numeric parts, a bounded pre-release made of numbers or
    // known tags, and optional build metadata (a commit hash or a build number).
    private const string PreReleaseId = @"(?:[0-9]{1,10}|(?:alpha|beta|rc|dev|pre|preview|nightly|canary)[0-9]{0,6})";
    private static readonly Regex Semver = new(
        @"\A(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})"
        + $@"(-{PreReleaseId}(?:\.{PreReleaseId}){{0,3}})?"
        + @"(\+(?:[0-9a-f]{7,40}|[0-9]{1,10}))?\z",
        RegexOptions.CultureInvariant);

    /// <summary>Property names that may never appear, whatever their value: an identifier folded into a
    /// backtrace is a correlation key. Exact match.</summary>
    private static readonly HashSet<string> DenyKeys = new(System.StringComparer.Ordinal)
    {
        "install_id", "distinct_id", "anonymous_distinct_id", "device_id",
        "user_id", "account_id", "bravely_account_id", "ba_id", "session_id",
        "email", "phone", "name", "username", "first_name", "last_name", "full_name",
        "path", "file", "file_name", "filename", "title", "text", "query", "search",
        "url", "uri", "host", "ip", "token", "password", "code", "message", "error_message",
        "description", "content", "body", "note", "value",
        "id", "uid", "uuid", "guid", "pid"
    };

    /// <summary>Denied by suffix - so identifier lists, keys, hashes, tokens and numbers are caught
    /// whatever their prefix.</summary>
    private static readonly string[] DenySuffixes = { "_ids", "_uid", "_uuid", "_key", "_hash", "_token", "_number" };

    /// <summary><c>*_id</c> is denied as a blanket; these names are exempt from it.</summary>
    private static readonly HashSet<string> AllowedIds = new(System.StringComparer.Ordinal)
    {
        "step_id",
        "product_id"
    };

    /// <summary>A numeric value whose key is one of these is dropped even though the key shape is
    /// allowed. Coarse prefixes are in <see cref="NumberDenyPrefixes"/>.</summary>
    private static readonly HashSet<string> NumberDenyExact = new(System.StringComparer.Ordinal)
    {
        "ssn", "pin", "zip", "zipcode", "iban", "lat", "lng", "lon", "latitude", "longitude"
    };

    private static readonly string[] NumberDenyPrefixes = { "phone", "postal", "card", "account" };

    /// <summary>Runs one breadcrumb through the filter. Returns Kept - with <c>result</c> populated -
    /// only for a name that passes, and even then nothing unallowed survives into it.
    ///
    /// <list type="bullet">
    ///   <item>A null name is Rejected; a name starting with <c>$</c> is Skipped.</item>
    ///   <item>Name shape <c>^[a-z][a-z0-9_]{0,63}$</c>, else Rejected (nothing stored, nothing sent).</item>
    ///   <item>Key shape <c>^[a-z][a-z0-9_]{0,39}$</c>, not in the deny-list or deny-suffix (incl.
    ///   <c>*_id</c> except the allowed two), not already seen this breadcrumb (first wins). A violation
    ///   drops the property only. Properties are kept in ordinal key order and capped at 12.</item>
    ///   <item>String value: under a <c>*version*</c> key it must be strict semver of at most 64
    ///   characters; otherwise its key must be in the vocabulary (else the property is dropped) and the
    ///   value in that key's set. A failing value becomes <c>other</c>.</item>
    ///   <item>Numeric value: finite, never under a coordinate/card/phone-like key; a real number is
    ///   rounded to 3 decimal places.</item>
    /// </list></summary>
    public static BreadcrumbVerdict Filter(
        string name,
        IEnumerable<KeyValuePair<string, object>> props,
        IReadOnlyDictionary<string, IReadOnlySet<string>> vocabulary,
        out FilteredBreadcrumb result)
    {
        result = null;
        if (name == null) return BreadcrumbVerdict.Rejected;
        if (name.StartsWith('$')) return BreadcrumbVerdict.Skipped;
        if (!IsName(name)) return BreadcrumbVerdict.Rejected;

        // Ordinal sorted storage makes the output order independent of caller order, so two equal
        // breadcrumbs compare equal position by position in SameAs; ContainsKey below gives
        // first-seen wins for duplicate keys.
        var kept = new SortedDictionary<string, object>(System.StringComparer.Ordinal);
        int dropped = 0, other = 0;
        if (props != null) foreach (var (key, value) in props)
        {
            // A rejected key counts as dropped and never reaches the value checks, so a denied key
            // is dropped even when its value is a bool.
            if (key == null || !IsKey(key) || IsDeniedKey(key) || kept.ContainsKey(key)) { dropped++; continue; }
            var kind = Classify(value, out var number);
            switch (kind)
            {
                case ValueKind.Boolean:
                    kept[key] = value;
                    break;
                case ValueKind.Integer:
                    if (IsDeniedNumberKey(key)) { dropped++; break; }
                    kept[key] = number;
                    break;
                case ValueKind.Real:
                    var d = (double)number;
                    // NaN and infinities are dropped here; Round3 would otherwise carry them into
                    // the rendered text.
                    if (!double.IsFinite(d) || IsDeniedNumberKey(key)) { dropped++; break; }
                    kept[key] = Round3(d);
                    break;
                case ValueKind.String:
                    var s = (string)value;
                    if (IsVersionKey(key))
                    {
                        // A version key bypasses the vocabulary entirely; a failing value is kept
                        // as "other" rather than dropped, so the key's presence still shows.
                        if (IsSemver(s)) kept[key] = s; else { kept[key] = "other"; other++; }
                        break;
                    }
                    // A string under a key with no vocabulary entry is dropped, not coerced, so an
                    // unknown key never appears in the message even as "other".
                    if (vocabulary.TryGetValue(key, out var allowed))
                    {
                        if (allowed.Contains(s)) kept[key] = s;
                        else { kept[key] = "other"; other++; }
                    }
                    else dropped++;
                    break;
                default:
                    dropped++;
                    break;
            }
        }

        // The cap applies after sorting, so the 12 survivors are the first 12 keys in ordinal
        // order, not the first 12 supplied. Example: 15 kept keys give overCap 3, dropped plus 3.
        var overCap = kept.Count - MaxProps;
        var survivors = kept.Take(MaxProps).ToList();
        if (overCap > 0) dropped += overCap;
        result = new FilteredBreadcrumb(name, survivors, dropped, other);
        return BreadcrumbVerdict.Kept;
    }

    private enum ValueKind { Other, Boolean, Integer, Real, String }

    private static ValueKind Classify(object value, out object number)
    {
        number = null;
        switch (value)
        {
            case null: return ValueKind.Other;
            case bool: return ValueKind.Boolean;
            case string: return ValueKind.String;
            // Every integer type is widened to long so SameAs's object.Equals compares an int 5
            // and a long 5 as the same value.
            case int i: number = (long)i; return ValueKind.Integer;
            case long i: number = i; return ValueKind.Integer;
            case short i: number = (long)i; return ValueKind.Integer;
            case byte i: number = (long)i; return ValueKind.Integer;
            case sbyte i: number = (long)i; return ValueKind.Integer;
            case ushort i: number = (long)i; return ValueKind.Integer;
            case uint i: number = (long)i; return ValueKind.Integer;
            // A ulong that does not fit a long is kept as a real number.
            case ulong u when u <= long.MaxValue: number = (long)u; return ValueKind.Integer;
            case ulong u: number = (double)u; return ValueKind.Real;
            case double f: number = f; return ValueKind.Real;
            case float f: number = (double)f; return ValueKind.Real;
            // A decimal becomes a double, so values beyond double precision lose digits before the
            // 3-place rounding.
            case decimal f: number = (double)f; return ValueKind.Real;
            default: return ValueKind.Other;
        }
    }

    /// <summary>Shape gate for a candidate breadcrumb name. A name that fails here is Rejected
    /// outright.</summary>
    public static bool IsName(string name) => name != null && NamePattern.IsMatch(name);

    /// <summary>Shape gate for a candidate breadcrumb <em>property</em> key - the same snake_case
    /// vocabulary as the name, shorter cap (40 vs 64). This keeps a user-derived key - a filename, a
    /// URL path, a username - from ever becoming a property key.</summary>
    public static bool IsKey(string key) => key != null && KeyPattern.IsMatch(key);

    /// <summary>Strict shape gate for a <c>*version*</c> property value: semver only, length-capped
    /// at <see cref="MaxVersionLength"/>.</summary>
    public static bool IsSemver(string value) => value != null && value.Length <= MaxVersionLength && Semver.IsMatch(value);

    /// <summary><c>version</c> or any <c>*_version</c> key; its string values go through the semver
    /// check rather than the vocabulary set.</summary>
    public static bool IsVersionKey(string key) => key == "version" || key.EndsWith("_version", System.StringComparison.Ordinal);

    /// <summary>Key names that never survive, whatever the value: the exact deny-list plus the
    /// suffix rule plus the <c>*_id</c> blanket-deny (with its two-name allowlist).</summary>
    public static bool IsDeniedKey(string key) =>
        DenyKeys.Contains(key)
        || DenySuffixes.Any(s => key.EndsWith(s, System.StringComparison.Ordinal))
        || (key.EndsWith("_id", System.StringComparison.Ordinal) && !AllowedIds.Contains(key));

    /// <summary>Numeric keys that are dropped even though the key shape passes - coordinates and
    /// phone, postal, card or account numbers.</summary>
    public static bool IsDeniedNumberKey(string key) =>
        NumberDenyExact.Contains(key) || NumberDenyPrefixes.Any(p => key.StartsWith(p, System.StringComparison.Ordinal));

    /// <summary>Appends the repeat count as <c>(xN)</c> when above one, then trims the text to
    /// <see cref="MaxMessage"/> code units.</summary>
    public static string Message(string baseMessage, int repeat)
    {
        // The (xN) suffix is added before the trim, so a long base message can lose the suffix or
        // part of it. Example: a 198-unit message with repeat 3 becomes 203 units and is cut to
        // 200, ending in " (".
        var text = repeat > 1 ? baseMessage + " (x" + repeat.ToString(CultureInfo.InvariantCulture) + ")" : baseMessage;
        return text.Length > MaxMessage ? text.Substring(0, MaxMessage) : text;
    }

    /// <summary>Rounds to 3 decimal places, half away from zero (0.0005 -> 0.001, and
    /// -0.0005 -> -0.001): <c>Math.Floor(abs * 1000 + 0.5) / 1000</c>, then the sign reapplied.</summary>
    public static double Round3(double v) => v < 0 ? -(System.Math.Floor(System.Math.Abs(v) * 1000 + 0.5) / 1000) : System.Math.Floor(System.Math.Abs(v) * 1000 + 0.5) / 1000;

    /// <summary>Renders a property value into its own message text: a string is itself, a bool is
    /// <c>true</c>/<c>false</c>, an integer is its invariant text, and a real number goes through
    /// <c>FormatReal</c>.</summary>
    public static string FormatValue(object value) => value switch
    {
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        int i => i.ToString(CultureInfo.InvariantCulture),
        double d => FormatReal(d),
        string s => s,
        _ => System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>Rounds to 3 decimal places (<see cref="Round3"/>), then trims trailing zeros and any
    /// trailing '.', rendering a whole number without a decimal point and negative zero as 0.</summary>
    private static string FormatReal(double v)
    {
        var rounded = Round3(v);
        // A whole value renders with F0 and no decimal point; a rounded -0 is replaced with 0d so
        // it prints as "0", not "-0".
        return rounded == System.Math.Truncate(rounded)
            ? (rounded == 0 ? 0d : rounded).ToString("F0", CultureInfo.InvariantCulture)
            : rounded.ToString("F3", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }
}
