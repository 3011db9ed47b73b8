namespace BravelyAccount.Diagnostics;

/// <summary>
/// The program-affecting-action trail (DIAGNOSTICS.md "The trail"), in memory. Inbound IPC and
/// agent commands are recorded by the shell when validated; the trail deliberately does NOT
/// copy any of the four program IPC streams (their bodies can carry tokenish values and every
/// command is already one trail entry at its boundary) — internal transitions are having no
/// producer, def. 9, not a deferral. Coalescing merges only the SAME-source same-crumb run
/// inside the window, so there is no interleaved-source merge state to evict or to wipe at an
/// account change.
/// </summary>
internal sealed class BreadcrumbRing
{
    /// <summary>
    /// Consecutive identical full crumbs within this window merge to one entry with a repeat
    /// count. Sixty seconds is the DIAGNOSTICS.md decision: short enough that genuinely
    /// separate actions stay separate, long enough that an offline agent polling the bag every
    /// 15 s coalesces cleanly.
    /// </summary>
    public static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Fixed ring size: once a new entry pushes the count above 200, the oldest entries are removed
    /// until exactly 200 remain.
    /// </summary>
    public const int Capacity = 200;

    private readonly object gate;
    private readonly LinkedList<TrailEntry> entries = new();
    /// <summary>
    /// Highest account-change cut seen so far; it only rises, so a stale or smaller cut can never
    /// bring back entries that were already wiped.
    /// </summary>
    private long lastCut;

    /// <summary>
    /// Runtime-start boundary: entries at or below it were published before this run. Engine
    /// records — which can be offered during assembly, before the sink attaches — are numbered
    /// in an initial infinitesimal range below every runtime-started seq (<c>Runtime.cs</c>) and
    /// are FIFO-serialized, so this single monotonic boundary orders them exactly. A
    /// boundary, not a mere threshold: a synchronous newer seq (the router's
    /// account-change marker) must not tighten the cut under entries that arrived later but
    /// were numbered earlier.
    /// </summary>
    private long boundary;

    /// <summary>
    /// When a shared gate is passed in, this ring serializes with its owner's other state under one
    /// lock; otherwise it uses a private lock.
    /// </summary>
    public BreadcrumbRing(object? gate = null) => this.gate = gate ?? new object();

    /// <summary>Entries ever retained (including ones already evicted).</summary>
    public long Recorded { get; private set; }

    /// <summary>Entries dropped off the ring end by newer ones.</summary>
    public long Evicted { get; private set; }

    /// <summary>Duplicate reports folded into a prior entry's count.</summary>
    public long Coalesced { get; private set; }

    /// <summary>Payload properties the filter dropped wholesale at record time.</summary>
    public long PropsDropped { get; private set; }

    /// <summary>Property values that failed the §7 grammar (bag "other").</summary>
    public long ValuesOther { get; private set; }

    /// <summary>Value names outside the vocabulary (read-side only — the realm interface records nothing caller-controlled).</summary>
    public long NamesRejected { get; private set; }

    /// <summary>Account-scoped wipes performed on this ring (observable by the agent).</summary>
    public long AccountChanges { get; private set; }

    public void Add(DateTimeOffset ts, string src, FilteredBreadcrumb crumb, long seq)
    {
        // Every counter and the list are touched only under the gate, so readers never see a count
        // that disagrees with the entries.
        lock (gate)
        {
            // Cut entries observe as-if-recorded-after; see ProblemRing.Add.
            if (seq <= lastCut)
                return;
            // Filter losses are counted even when the crumb later folds into an earlier entry or
            // is dropped by eviction.
            PropsDropped += crumb.Dropped;
            ValuesOther += crumb.Other;
            // Only the newest entry is checked, so A, B, A never merges the two A crumbs; the ts
            // >= LastTs test stops an out-of-order timestamp from moving LastTs backwards or
            // stretching the window.
            if (entries.Last?.Value is { } last
                && SameSide(last.Seq, seq)
                && last.Src == src
                && last.Crumb.SameAs(crumb)
                && ts - last.LastTs <= CoalesceWindow
                && ts >= last.LastTs)
            {
                // A folded crumb keeps the first entry's Ts, Src and Seq; only its count and
                // last-seen time change, so Recorded does not grow.
                last.Repeat++;
                last.LastTs = ts;
                Coalesced++;
                return;
            }
            entries.AddLast(new TrailEntry(ts, src, crumb, seq));
            Recorded++;
            // A loop instead of a single removal keeps the cap exact even if Capacity were ever
            // lower than the current count.
            while (entries.Count > Capacity)
            {
                entries.RemoveFirst();
                Evicted++;
            }
        }
    }

    /// <summary>Counts one value name rejected outside the vocabulary.</summary>
    public void Rejected()
    {
        lock (gate)
            NamesRejected++;
    }

    /// <summary>Raises the runtime-start boundary (never lowers it).</summary>
    public void Boundary(long seq)
    {
        // Math.Max makes repeated or out-of-order boundary calls harmless; a lower seq never moves
        // entries back across the boundary.
        lock (gate)
            boundary = Math.Max(boundary, seq);
    }

    /// <summary>
    /// Pre-start engine records are ordered strictly below every runtime-started entry and with
    /// each other; published-before-start and published-after-start never merge.
    /// Synchronous newer records are ordered after all older sequel records. Boundary-only
    /// cuts (a barrier request that was never signed, or this run's attributed rejection) must
    /// not tighten the cut: the sequel account's entries share the surviving ring and observe
    /// that boundary.
    /// </summary>
    private bool SameSide(long existing, long incoming) => (existing > boundary) == (incoming > boundary);

    /// <summary>
    /// Account scope changed: wipe every entry published at or before the cut so the bag
    /// reflects only the account signed in now. The evicted counter resets
    /// because its whole accounting space is reallocated by the account cut. Counters are
    /// reset too: the fresh account starts its engine seq space at zero, so entries alone
    /// would not be safely monotonic across the boundary.
    /// </summary>
    /// <param name="cutSeq">Last ObservedSeq of the abandoned account: its entries are wiped.</param>
    public void AccountChanged(long cutSeq)
    {
        lock (gate)
        {
            // Both the cut and the boundary are raised, so entries after the cut never coalesce
            // with survivors on the older side.
            lastCut = Math.Max(lastCut, cutSeq);
            boundary = Math.Max(boundary, cutSeq);
            // Next is captured before Remove because removing a node detaches it from the list.
            for (var node = entries.First; node is not null;)
            {
                var next = node.Next;
                if (node.Value.Seq <= cutSeq)
                    entries.Remove(node);
                node = next;
            }
            // Recorded is rebased to the survivors, so it counts only what the current account
            // could still see.
            Recorded = entries.Count;
            // NamesRejected is cleared here as well, so all filter and merge counters restart at
            // zero for the new account.
            PropsDropped = Coalesced = Evicted = ValuesOther = NamesRejected = 0;
            // AccountChanges is never reset, so the agent can tell a wipe happened even though the
            // other counters restarted.
            AccountChanges++;
        }
    }

    public IReadOnlyList<TrailEntry> Snapshot()
    {
        lock (gate)
        {
            // Deep copies: the signer's Process box must not share entry objects with this
            // ring's coalescing mutation.
            return entries.Select(e => new TrailEntry(e.Ts, e.Src, e.Crumb, e.Seq)
            {
                LastTs = e.LastTs,
                Repeat = e.Repeat
            }).ToArray();
        }
    }

    /// <param name="excluded">Why the publishing bag omits the trail (§13); observability only, never signed.</param>
    public Dictionary<string, object?> Counters(string? excluded)
    {
        lock (gate)
        {
            // Ordinal keys make the dictionary's lookups independent of culture.
            var counters = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["capacity"] = Capacity,
                ["recorded"] = Recorded,
                ["evicted"] = Evicted,
                ["coalesced"] = Coalesced,
                ["props_dropped"] = PropsDropped,
                ["values_other"] = ValuesOther,
                ["names_rejected"] = NamesRejected,
                ["account_changes"] = AccountChanges
            };
            // The "excluded" key is present only when a reason is given; a null reason leaves it
            // out altogether.
            if (excluded is not null)
                counters["excluded"] = excluded;
            return counters;
        }
    }
}
