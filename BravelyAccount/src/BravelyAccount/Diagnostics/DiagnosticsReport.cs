/*
 * Builds a diagnostic report document from a captured snapshot. Report log entries are merged with
 * an app log, ordered by timestamp text, and placed under log_buffer beside errors and the
 * combined stats. When the serialized JSON is larger than a byte limit, DiagnosticJson drops the
 * oldest lines in tiers, first against a running size estimate and then against the re-measured
 * rendered document. Every size check goes through Size, which also increments a per-thread
 * counter.
 */
using System.Globalization;
using System.Text.Json;
using System.Threading;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// Report snapshot, merged log buffer and the size-reduction ladder for the diagnostic document.
/// </summary>
public sealed class DiagnosticsReport
{
    /// <summary>
    /// 5 × 1024 × 1024 bytes, the default limit for DiagnosticJson.
    /// </summary>
    public const long MaxBlobBytes = 5_242_880;
    public const int MaxV1ExtraBytes = 5_632;
    public const int KeepNewestBreadcrumbs = 50;

    /// <summary>Thread-static counter of document size measurements.</summary>
    [ThreadStatic]
    internal static int DocumentMeasures;

    /// <summary>
    /// The passed dictionaries and lists are stored by reference without copying, so later changes
    /// by the caller show through the read-only properties.
    /// </summary>
    internal DiagnosticsReport(
        DateTimeOffset capturedAt,
        Dictionary<string, object?> metadataExtra,
        List<Dictionary<string, object?>> logEntries,
        List<Dictionary<string, object?>> errors,
        Dictionary<string, object?> stats,
        DateTimeOffset? accountChangedBefore)
    {
        CapturedAt = capturedAt;
        MetadataExtra = metadataExtra;
        LogEntries = logEntries;
        Errors = errors;
        Stats = stats;
        AccountChangedBefore = accountChangedBefore;
    }

    public DateTimeOffset CapturedAt { get; }
    public IReadOnlyDictionary<string, object?> MetadataExtra { get; }
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> LogEntries { get; }
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Errors { get; }
    public IReadOnlyDictionary<string, object?> Stats { get; }
    public DateTimeOffset? AccountChangedBefore { get; }

    /// <summary>
    /// Throws KeyNotFoundException when there is no ui_state key and InvalidCastException when its
    /// value is not a read-only dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, object?> UiState => (IReadOnlyDictionary<string, object?>)MetadataExtra["ui_state"]!;

    /// <summary>Keys equal <c>v1Extra ∪ MetadataExtra ∪ (siblings ?? ∅)</c>; later sources win.</summary>
    public Dictionary<string, object?> MetadataExtraWith(
        IEnumerable<KeyValuePair<string, object?>> v1Extra,
        IEnumerable<KeyValuePair<string, object?>>? siblings = null)
    {
        // Later loops overwrite earlier keys under ordinal comparison: with a=1 in v1Extra, a=2 in
        // MetadataExtra and a=3 in siblings, the result holds a=3.
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (k, v) in v1Extra) result[k] = v;
        foreach (var (k, v) in MetadataExtra) result[k] = v; // metadata extra wins
        if (siblings is not null)
        {
            foreach (var (k, v) in siblings) result[k] = v; // siblings win
        }
        return result;
    }

    /// <summary>App log entries newer than the account-change cut (all when there is no cut) merged with report entries.</summary>
    public List<IReadOnlyDictionary<string, object?>> MergedLogBuffer(IEnumerable<IReadOnlyDictionary<string, object?>> appLog)
    {
        // For equal stamps, Group puts app-log lines (0) before report lines (1), and Ord keeps
        // the input order within a group.
        var merged = new List<(string Stamp, int Group, int Ord, IReadOnlyDictionary<string, object?> Entry)>();
        var ordinal = 0;
        // With no account-change marker there is no cut, so every app entry is kept, including
        // ones without a string ts, whose empty stamp sorts first.
        var cut = AccountChangedBefore is { } marker
            ? (DateTimeOffset?)BravelyDiagnostics.AppLogCut(marker)
            : null;

        foreach (var entry in appLog)
        {
            var stamp = entry.TryGetValue("ts", out var rawTs) ? rawTs as string ?? string.Empty : string.Empty;
            // Under a cut, an entry whose stamp is missing, unparsable, or not strictly after the
            // cut is dropped.
            if (cut is { } c && (!TryParse(stamp, out var at) || at <= c))
            {
                continue;
            }
            merged.Add((stamp, 0, ordinal++, entry));
        }

        foreach (var entry in LogEntries)
        {
            // Report entries must carry ts; a missing key or a non-string value throws.
            merged.Add(((string)entry["ts"]!, 1, ordinal++, entry));
        }

        // Ordering compares stamp text, so it matches time order only when stamps share one layout
        // and offset. Index 0 is the oldest line, which the trimming in DiagnosticJson relies on.
        return merged
            .OrderBy(x => x.Stamp, StringComparer.Ordinal) // RFC3339 sorts lexicographically
            .ThenBy(x => x.Group)
            .ThenBy(x => x.Ord)
            .Select(x => x.Entry)
            .ToList();
    }

    /// <summary>
    /// Diagnostic JSON, reduced to <paramref name="maxBytes"/> by dropping the oldest log lines:
    /// ordinary lines first, then breadcrumbs beyond the newest <see cref="KeepNewestBreadcrumbs"/>,
    /// then protected categories, then the remaining breadcrumbs.
    /// </summary>
    public Dictionary<string, object?> DiagnosticJson(
        IReadOnlyDictionary<string, object?> app,
        IReadOnlyDictionary<string, object?> v1Extra,
        IEnumerable<IReadOnlyDictionary<string, object?>> appLog,
        IReadOnlySet<string>? protectedCategories = null,
        IEnumerable<KeyValuePair<string, object?>>? siblingStats = null,
        long maxBytes = MaxBlobBytes)
    {
        var log = MergedLogBuffer(appLog);
        // app and extra go in first, so same-named keys from Stats and then siblingStats replace
        // them.
        var stats = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["app"] = app,
            ["extra"] = v1Extra,
        };
        foreach (var (k, v) in Stats) stats[k] = v;
        if (siblingStats is not null) foreach (var (k, v) in siblingStats) stats[k] = v;

        var doc = RenderMetadataDocument(log, stats);
        if (Size(doc) <= maxBytes) return doc;

        var n = log.Count;
        var sizes = new long[n];
        var keep = new bool[n];
        var linesBytes = 0L;
        var kept = n;
        var events = 0;
        for (var i = 0; i < n; i++)
        {
            // This is each line's standalone JSON size; the separating commas in the array are
            // added by Total.
            sizes[i] = JsonSerializer.SerializeToUtf8Bytes(log[i]).Length;
            linesBytes += sizes[i];
            keep[i] = true;
            if (IsEvent(log[i])) events++;
        }
        // This is the document with an empty log_buffer. Only log_buffer changes while trimming,
        // so it is measured once.
        long Envelope() => Size(RenderMetadataDocument(new List<IReadOnlyDictionary<string, object?>>(), stats));

        var rest = Envelope();

        // A null or empty set protects nothing; only a string category found in the set counts.
        bool IsProtected(IReadOnlyDictionary<string, object?> e)
        {
            if (protectedCategories is { Count: > 0 } && e.TryGetValue("category", out var c) && c is string s)
                return protectedCategories.Contains(s);
            return false;
        }

        // The estimate avoids re-serializing: envelope + line sizes + (kept − 1) commas. For
        // example, an envelope of 200 and three 100-byte lines gives 200 + 300 + 2 = 502.
        long Total() => rest + linesBytes + Math.Max(0, kept - 1);

        // There is one cursor per tier, and each only moves forward, because removed lines are
        // skipped via keep.
        var candidate = 0;
        var c63 = 0;
        var c64Protected = 0;
        var c64Events = 0;
        // Returns the oldest line from the first tier that still has one: ordinary lines, then
        // events while more than KeepNewestBreadcrumbs remain, then protected categories, then the
        // remaining events. Returns null when nothing is left.
        int? Next()
        {
            while (candidate < n)
            {
                if (keep[candidate] && !IsEvent(log[candidate]) && !IsProtected(log[candidate])) return candidate;
                candidate++;
            }
            // RemoveAt decrements events, so with 53 events this tier removes the three oldest and
            // stops at 50.
            if (events > KeepNewestBreadcrumbs)
            {
                while (c63 < n)
                {
                    if (keep[c63] && IsEvent(log[c63])) return c63;
                    c63++;
                }
            }
            while (c64Protected < n)
            {
                if (keep[c64Protected] && IsProtected(log[c64Protected])) return c64Protected;
                c64Protected++;
            }
            while (c64Events < n)
            {
                if (keep[c64Events] && IsEvent(log[c64Events])) return c64Events;
                c64Events++;
            }
            return null;
        }

        // Keeps linesBytes, kept and events in step with keep, so Total and Next see the current
        // state.
        void RemoveAt(int i)
        {
            keep[i] = false;
            linesBytes -= sizes[i];
            kept--;
            if (IsEvent(log[i])) events--;
        }

        List<IReadOnlyDictionary<string, object?>> KeptLines()
        {
            var lines = new List<IReadOnlyDictionary<string, object?>>(kept);
            for (var i = 0; i < n; i++) if (keep[i]) lines.Add(log[i]);
            return lines;
        }

        while (Total() > maxBytes && Next() is { } next1) RemoveAt(next1);

        while (Size(RenderMetadataDocument(KeptLines(), stats)) > maxBytes && Next() is { } next2) RemoveAt(next2);

        // After the estimate, the second loop re-serializes the whole document on every pass. Both
        // loops stop when Next runs out, so the result can still exceed maxBytes if the envelope
        // alone is larger.
        return RenderMetadataDocument(KeptLines(), stats);
    }

    private static long Size(object? doc)
    {
        DocumentMeasures++;
        return JsonSerializer.SerializeToUtf8Bytes(doc).Length;
    }

    /// <summary>
    /// AssumeUniversal reads stamps without an offset as UTC.
    /// </summary>
    private static bool TryParse(string ts, out DateTimeOffset at) =>
        DateTimeOffset.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out at);

    /// <summary>
    /// Only log_buffer and stats vary between renders; Errors and the version fields stay the same.
    /// </summary>
    private Dictionary<string, object?> RenderMetadataDocument(
        List<IReadOnlyDictionary<string, object?>> lines,
        Dictionary<string, object?> stats) =>
        new(StringComparer.Ordinal)
        {
            ["schema_version"] = 1,
            ["report_version"] = 2,
            ["captured_at"] = ProblemRing.Iso(CapturedAt),
            ["log_buffer"] = lines,
            ["errors"] = Errors,
            ["stats"] = stats,
        };

    /// <summary>
    /// A line is an event only when its category is the string "event" (ordinal match); a missing
    /// key or a non-string value is not.
    /// </summary>
    internal static bool IsEvent(IReadOnlyDictionary<string, object?> e) =>
        e.TryGetValue("category", out var c) && c as string == "event";
}
