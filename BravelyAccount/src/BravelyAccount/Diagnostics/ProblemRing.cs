using System.Text.RegularExpressions;

namespace BravelyAccount.Diagnostics;

/// <summary>One retained problem: distinct events raise or promote, exact duplicates fold (def. 7).</summary>
internal sealed class ProblemEntry
{
    public required DateTimeOffset Ts { get; init; }
    public string Level { get; init; } = "warn";
    public string Category { get; init; } = "app";
    public string Msg { get; init; } = string.Empty;
    public required string? ExceptionType { get; init; }
    public required string? ExceptionMessage { get; init; }
    public required string? Code { get; init; }
    public int Repeat { get; set; } = 1;
    public DateTimeOffset LastTs { get; set; }
    public string? LastMsg { get; set; }
    public bool Pinned { get; set; }

    /// <summary>The engine record's publication seq; 0 for shell/CLI/sequel producers (def. 1.1).</summary>
    public required long Seq { get; init; }

    public string Signature =>
        string.Join('\u0001', Level, Category, Code ?? string.Empty, ExceptionType ?? string.Empty,
            ProblemRing.Digits.Replace(Msg, "#"));

    /// <summary>
    /// Pinned and Seq are copied as well, so a snapshot reflects pinning and side exactly as they
    /// were under the lock.
    /// </summary>
    public ProblemEntry Copy() => new()
    {
        Ts = Ts,
        Level = Level,
        Category = Category,
        Msg = Msg,
        ExceptionType = ExceptionType,
        ExceptionMessage = ExceptionMessage,
        Code = Code,
        Repeat = Repeat,
        LastTs = LastTs,
        LastMsg = LastMsg,
        Pinned = Pinned,
        Seq = Seq
    };
}

/// <summary>
/// Capacity-50 in-memory problem ring with distinct-signature accounting (DIAGNOSTICS.md "The
/// problem ring"): repeated events of the same signature raise the raw counts; the distinct
/// count counts signatures. Eviction drops the oldest unpinned entry and never evicts an entry
/// in the first-10 pinned set — retention keeps the early context. Mutations serialize through
/// the owning subsystem's lock; Snapshot/Counts take it briefly so the assembler never observes
/// a half-updated repeat/LastTs/LastMsg mix (def. 7 promotion).
/// </summary>
internal sealed class ProblemRing
{
    public const int Capacity = 50;
    public const int PinnedFirsts = 10;
    /// <summary>
    /// Cap on a folded duplicate's differing message; the first Msg is stored as given.
    /// </summary>
    public const int MaxLastMessage = 512;

    /// <summary>
    /// Shared with ProblemEntry.Signature; CultureInvariant keeps the ASCII digit class stable
    /// across cultures.
    /// </summary>
    internal static readonly Regex Digits = new("[0-9]+", RegexOptions.CultureInvariant);

    private readonly object gate;
    private readonly List<ProblemEntry> entries = new();
    private int distinct;
    private long warnings;
    private long errors;

    /// <summary>Last account-change cut: entries at or below the wipe never count (rejection-monotonic aggregates).</summary>
    private long lastCut;

    /// <summary>
    /// Runtime-start boundary: engine entries at or below it were published before this run.
    /// Engine records that reach the runtime before assembly has attached the sink are numbered
    /// in an initial infinitesimal range BELOW every runtime-started seq (<c>Runtime.cs</c>) —
    /// they are FIFO-ordered before runtime records, never merged with them — and they are
    /// serialized records, so a single monotonic boundary orders them exactly. A
    /// boundary rather than a mere threshold: a synchronous newer seq (e.g. the
    /// router's account-change marker) raising a threshold cut must not tighten the cut under
    /// entries that arrived later but were numbered earlier.
    /// </summary>
    private long boundary;

    /// <summary>
    /// A shared gate lets the owning subsystem serialize this ring together with its other state.
    /// </summary>
    public ProblemRing(object? gate = null) => this.gate = gate ?? new object();

    public void Add(ProblemEntry entry)
    {
        lock (gate)
        {
            // Observed-entry cut: a record never observed before the cut
            // drops whole on every axis — entries, counts, AND dedup anchors — because a
            // signature match must not mutate survivor action-row state through an observation
            // boundary the contract already erased.
            if (entry.Seq != 0 && entry.Seq <= lastCut)
                return;
            // Raw totals rise before dedup, so every accepted report counts even when it only
            // folds into an earlier entry.
            if (entry.Level == "error") errors++; else warnings++;
            var signature = entry.Signature;
            // A linear scan over at most 51 entries; an exact signature on the other side of the
            // boundary starts a new entry rather than folding.
            foreach (var existing in entries)
                if (existing.Signature == signature && SameSide(existing.Seq, entry.Seq))
                {
                    existing.Repeat++;
                    existing.LastTs = entry.Ts;
                    // LastMsg changes only when the text actually differs; equal text keeps any
                    // earlier differing message.
                    if (!string.Equals(entry.Msg, existing.Msg, StringComparison.Ordinal))
                        existing.LastMsg = Cap(entry.Msg, MaxLastMessage);
                    return;
                }
            // A new entry's LastTs starts at its own Ts, so ordering by LastTs in LastProblem is
            // always defined.
            entry.LastTs = entry.Ts;
            // Pinning depends on the running distinct count, not on the current list size, so only
            // the first ten distinct signatures since the last wipe are pinned.
            entry.Pinned = distinct < PinnedFirsts;
            distinct++;
            entries.Add(entry);
            // One insert can exceed the cap by at most one entry, so at most one victim is
            // removed.
            if (entries.Count > Capacity)
            {
                // Oldest among the UNPINNED: pinned entries — the first 10 distinct
                // signatures — are never evicted.
                var victim = entries.FindIndex(x => !x.Pinned);
                // With Capacity above PinnedFirsts an unpinned victim always exists; the guard
                // only matters if those constants change.
                if (victim >= 0)
                    entries.RemoveAt(victim);
            }
        }
    }

    /// <summary>Raises the runtime-start boundary (never lowers it).</summary>
    public void Boundary(long seq)
    {
        lock (gate)
            boundary = Math.Max(boundary, seq);
    }

    /// <summary>
    /// Pre-start engine entries (seq at or below the first runtime-started seq) are ordered
    /// strictly before every runtime-started entry and never merge into one: counting "by
    /// publication-order prefix" cannot place entries that arrived before serialized
    /// publication order, but it MUST place a pre-start event BEFORE the whole runtime stream.
    /// Synchronous newer records after the cut always order after all older
    /// sequel-account records. Boundary-only cuts (a barrier request that was never signed, or
    /// this run's attributed rejection) must not tighten the cut: the sequel account's
    /// entries share the surviving ring and observe that boundary.
    /// </summary>
    private bool SameSide(long existing, long incoming) => (existing > boundary) == (incoming > boundary);

    /// <summary>
    /// Account scope changed: an entry's severity/message/last-seen can
    /// carry another account's identifiers, so entries published at or before the cut are
    /// removed and the warning/error totals are RECOMPUTED from the survivors while the
    /// account-change record raised them — an account boundary both erases identifiers and
    /// erases the offline state those counts recorded, and totals stay monotonic because the
    /// change raise lands after this pass.
    /// </summary>
    public void AccountChanged(long cutSeq)
    {
        lock (gate)
        {
            lastCut = Math.Max(lastCut, cutSeq);
            boundary = Math.Max(boundary, cutSeq);
            // Wiped entries leave no dedup anchor; together with lastCut, a late record from the
            // old account can never fold into a survivor.
            entries.RemoveAll(x => x.Seq <= cutSeq);
            // Totals are recomputed as the sum of surviving Repeat counts, so after a wipe they
            // equal what is still visible.
            warnings = entries.Where(x => x.Level != "error").Sum(x => (long)x.Repeat);
            errors = entries.Where(x => x.Level == "error").Sum(x => (long)x.Repeat);
            // distinct drops to the survivor count, which changes how many of the next signatures
            // are pinned.
            distinct = entries.Count;
        }
    }

    public IReadOnlyList<ProblemEntry> Snapshot()
    {
        lock (gate)
            return entries.Select(x => x.Copy()).ToArray();
    }

    /// <summary>Raw event counts across the RUN (repeats included, independent of what survived eviction).</summary>
    public (long Warnings, long Errors) Counts()
    {
        lock (gate)
            return (warnings, errors);
    }

    /// <summary>
    /// The /status <c>last_problem</c> supplier (ServiceComposition.md §8.7 pre-provisions
    /// the key): the newest retained problem, most recent by LastTs (which reflects
    /// fold-time promotion), with severity error preferred over warning for fold displays that
    /// treat error as the problem-bearing state. Serialized as a vocabulary-conformant bounded
    /// grammar summary {ts, category, code}; null while no problem has been recorded. Reads the
    /// retained signature fields only — never message or last_msg — and rebuckets the visible
    /// form through the shared diagnostics vocabulary (DIAGNOSTICS.md §7 bounded dictionaries,
    /// ADR-0083): Category is source-derived and a supplier fault's token is user-supplied, so
    /// the wire form is lower-cased, clamped to the §7 length bound, and "other" when it is not
    /// a single token — a backticked or otherwise non-vocabulary fault token never reaches the
    /// visible action speech or /status.
    /// </summary>
    public string? LastProblem()
    {
        lock (gate)
        {
            if (entries.Count == 0)
                return null;
            // The newest error by LastTs wins even when a warning is more recent; warnings are
            // used only when no error is retained.
            var current = entries
                .Where(x => x.Level == "error")
                .OrderBy(x => x.LastTs)
                .LastOrDefault() ?? entries.OrderBy(x => x.LastTs).Last();
            // With a Code the token is "category:code", otherwise just the category, lower-cased
            // with the invariant culture.
            var token = (current.Code is null ? current.Category : current.Category + ":" + current.Code).ToLowerInvariant();
            // Clamped to 48 characters before the vocabulary check, so a long token is judged by
            // its prefix.
            if (token.Length > 48)
                token = token[..48];
            return DiagnosticsVocabulary.IsToken(token) ? token : "other";
        }
    }

    /// <summary>
    /// Millisecond UTC with a literal Z, independent of the offset and culture;
    /// DateTimeOffset.MinValue prints as 0001-01-01T00:00:00.000Z.
    /// </summary>
    public static string Iso(DateTimeOffset ts) => ts.UtcDateTime.ToString(
        "yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    internal static string Cap(string s, int max)
    {
        if (s.Length <= max)
            return s;
        // Never split a surrogate pair: a dangling high surrogate is invalid Unicode and would
        // make the signed last_msg string non-canonical (golden-schema violation).
        return char.IsHighSurrogate(s[max - 1]) ? s[..(max - 1)] : s[..max];
    }
}
