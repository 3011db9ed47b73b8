using System.Text.RegularExpressions;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// The closed token sets the diagnostics trail may carry, per property key: the family's own set,
/// which every app shares, merged with what one app declares. A string value outside its key's set
/// is reported as <c>other</c>.
/// </summary>
public static class DiagnosticsVocabulary
{
    // A token is lower-case and bounded; '.', ':' and '+' let composite tokens (category:code,
    // dotnet:10.0.1, action:ctrl+k:registered) pass as one.
    private static readonly Regex Token = new(@"\A[a-z0-9][a-z0-9_.:+-]{0,63}\z", RegexOptions.CultureInvariant);

    public static bool IsToken(string? value) => value is not null && Token.IsMatch(value);

    /// <summary>The tokens the library itself records: its steps, problem categories, access states and network states.</summary>
    public static IReadOnlyDictionary<string, IReadOnlySet<string>> Family() => new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
    {
        ["op"] = Set("launch", "account_changed", "ui_stalled", "input_stalled", "stall_ended"),
        ["phase"] = Set("start", "done", "failed", "other"),
        ["screen"] = Set("unknown"),
        ["category"] = Set("app", "network", "storage", "auth", "diagnostics", "ui"),
        ["access_state"] = Set("unknown", "signed_out", "entitled", "trial_active", "trial_expired", "onboarding_pass", "unentitled", "reconnect_required"),
        ["state"] = Set("online", "offline"),
    };

    /// <summary>
    /// The family set with the app's tokens added key by key; an app token that is not a token is
    /// left out. A screen change is recorded as from/to, so both keys take the screen set.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlySet<string>> Merge(
        IReadOnlyDictionary<string, IReadOnlySet<string>> family,
        IEnumerable<KeyValuePair<string, IEnumerable<string>>>? app)
    {
        var merged = family.ToDictionary(pair => pair.Key, pair => new HashSet<string>(pair.Value, StringComparer.Ordinal), StringComparer.Ordinal);
        foreach (var (key, tokens) in app ?? [])
        {
            if (key is null || tokens is null) continue;
            if (!merged.TryGetValue(key, out var set)) merged[key] = set = new HashSet<string>(StringComparer.Ordinal);
            set.UnionWith(tokens.Where(IsToken));
        }
        if (merged.TryGetValue("screen", out var screens))
            foreach (var key in new[] { "from", "to" })
                merged[key] = new HashSet<string>(screens, StringComparer.Ordinal);
        return merged.ToDictionary(pair => pair.Key, pair => (IReadOnlySet<string>)pair.Value, StringComparer.Ordinal);
    }

    private static IReadOnlySet<string> Set(params string[] tokens) => new HashSet<string>(tokens, StringComparer.Ordinal);
}
