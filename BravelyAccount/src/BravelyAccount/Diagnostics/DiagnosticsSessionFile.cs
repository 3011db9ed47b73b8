using System.Text.Json;
using System.Text.Json.Nodes;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// The previous shell-session summary (SessionStep is its bounded listed-step record —
/// DIAGNOSTICS.md "The session summary file").
/// </summary>
public sealed record SessionStep(DateTimeOffset Ts, string Op, string? Phase)
{
    internal Dictionary<string, object?> ToJson()
    {
        // Steps are stored as ISO UTC text; ReadPrevious parses them back and uses MinValue when
        // parsing fails.
        var d = new Dictionary<string, object?>(StringComparer.Ordinal) { ["ts"] = ProblemRing.Iso(Ts), ["op"] = Op };
        if (Phase is not null)
            d["phase"] = Phase;
        return d;
    }

    /// <summary>op or op:phase — the bounded last_step value (DIAGNOSTICS.md).</summary>
    public string Label => Phase is null ? Op : $"{Op}:{Phase}";
}

public sealed class PreviousSession
{
    internal PreviousSession(string ended, string? version, long uptimeSeconds, string? lastStep,
        IReadOnlyList<SessionStep> steps, string? owner)
    {
        Ended = ended;
        Version = version;
        UptimeSeconds = uptimeSeconds;
        LastStep = lastStep;
        Steps = steps;
        Owner = owner;
    }

    /// <summary>clean | crash | unclean.</summary>
    public string Ended { get; }

    /// <summary>The previous shell's release version, when its record carried a semver form.</summary>
    public string? Version { get; }

    /// <summary>Seconds the previous shell ran (elapsed monotonic clock; 0 when unknown).</summary>
    public long UptimeSeconds { get; }

    /// <summary>The previous shell's last bounded step, op or op:phase — a shell step, never raw command text.</summary>
    public string? LastStep { get; }

    public IReadOnlyList<SessionStep> Steps { get; }

    /// <summary>Opaque cross-instance owner token minted by the notifying instance (no PID-reuse guessing).</summary>
    internal string? Owner { get; }

    /// <summary>crash or unclean — the bad endings for /diagnose and /status recent_problems.</summary>
    public bool EndedBadly => Ended is "crash" or "unclean";

    internal Dictionary<string, object?> ToJson(bool withSteps)
    {
        // Keys are written only when present, except uptime_s, which is always written and is 0
        // when unknown.
        var d = new Dictionary<string, object?>(StringComparer.Ordinal) { ["ended"] = Ended };
        if (Version is not null)
            d["version"] = Version;
        d["uptime_s"] = UptimeSeconds;
        if (LastStep is not null)
            d["last_step"] = LastStep;
        if (withSteps)
            d["steps"] = Steps.Select(s => s.ToJson()).ToList();
        return d;
    }
}

/// <summary>
/// sessions/session.json — the shell-session summary (DIAGNOSTICS.md "The session summary
/// file"). A clean launch atomically writes a running record and reads the previous one, all
/// under the marker lock; the next launch infers crash/unclean from a leftover running record,
/// and the shell's own process-exit record is that shell's clean/crash (the host waits the
/// shell and writes the terminal; a graceful shutdown downgrades running). The bounded step
/// trail rides the SAME file so a running launch's summary survives for the next launch. A
/// background writer thread owns the steady write: the shell's timer/router threads only signal
/// it, so a blocked or slow write never stalls the timer chain or IPC dispatch (same shape as
/// BundleWriter). Write failures never fail a launch: the writer latches the blocked state and
/// retries on a fixed signal cadence instead of spinning on the state lock.
/// </summary>
internal sealed partial class DiagnosticsSessionFile : IDisposable
{
    public const int MaxSteps = 40;

    /// <summary>Safety re-assertion for the steady file — steps now reach the bag by bundle generation, not by this file.</summary>
    private static readonly TimeSpan Periodic = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Short retry cadence, used only while the last steady write has failed.
    /// </summary>
    private static readonly TimeSpan Retry = TimeSpan.FromSeconds(1);

    private readonly string path;
    private readonly object gate = new();
    private readonly object writeGate = new();
    private readonly string? version;
    private readonly TimeProvider clock;

    /// <summary>The cross-instance owner token, re-read at write time so a first notify lands on an already-running shell.</summary>
    private readonly Func<string?> owner;

    private readonly List<SessionStep> steps = new();
    private readonly DateTimeOffset startedAt;
    private readonly long startedTicks;
    /// <summary>
    /// Auto-reset: several Signal calls before the writer wakes collapse into a single write.
    /// </summary>
    private readonly AutoResetEvent signal = new(false);
    private string state = "running";
    private bool terminal;
    private volatile bool disposed;

    /// <summary>Healthy-path writer: the steady write's last attempt failed and is retried on the signal cadence.</summary>
    private volatile bool writeFailed;

    private Thread? writer;

    /// <param name="version">Whole version form (ADR-0004 grammar) or null when off-grammar and not exported.</param>
    public DiagnosticsSessionFile(string stateDir, string? version, TimeProvider clock, Func<string?> owner)
    {
        path = Path.Combine(stateDir, "diagnostics", "session.json");
        this.version = version;
        this.clock = clock;
        this.owner = owner;
        startedAt = clock.GetUtcNow();
        startedTicks = clock.GetTimestamp();
    }

    /// <summary>This run's own summary path (archives and assertion sealing key it by instance).</summary>
    public string FilePath => path;

    /// <summary>Writes this launch's running record and returns the previous one.</summary>
    public PreviousSession? Start()
    {
        var previous = ReadPrevious(path);
        // The running record goes to disk before the writer starts, so a crash right after launch
        // still leaves a record that reads as unclean.
        WriteNow(mayRun: false);
        // A background thread so a stuck write can never keep the process alive at exit.
        writer = new Thread(WriterLoop) { IsBackground = true, Name = "BravelyDiagnostics session writer", Priority = ThreadPriority.BelowNormal };
        writer.Start();
        return previous;
    }

    /// <summary>Records one bounded step (whole-shell transaction only — def. 13.2) into the tail that rides each engine-seq bundle generation.</summary>
    public void Append(SessionStep step)
    {
        lock (gate)
        {
            // After the terminal record, steps are ignored so the thread cannot overwrite the
            // final record with a running one.
            if (terminal)
                return;
            steps.Add(step);
            // Only the newest 40 steps are kept; the oldest are dropped first.
            if (steps.Count > MaxSteps)
                steps.RemoveRange(0, steps.Count - MaxSteps);
        }
        Signal();
    }

    /// <summary>Empties the retained trail after its steps got a bundle file: current-only disk state — their history rides the persisted bundle generation; the terminal record keeps the earlier history precisely because no later flush could add it (DIAGNOSTICS.md).</summary>
    public void ClearSteps()
    {
        lock (gate)
            steps.Clear();
        Signal();
    }

    public void Signal()
    {
        // The check avoids most teardown races; the catch below covers a dispose that lands
        // between the check and Set.
        if (disposed)
            return;
        try
        {
            signal.Set();
        }
        catch (ObjectDisposedException)
        {
            // Racing the host's teardown (collector final) — the write is moot.
        }
    }

    /// <summary>The shell's process-exit record (clean on exit 0, crash otherwise — DIAGNOSTICS.md); terminal and idempotent.</summary>
    public void WriteTerminal(string terminalState)
    {
        lock (gate)
        {
            // Validation-crash escalation after a prior clean terminal write (review2 r1): the
            // notifying host journals a generation before the new PID-guarded instance is
            // valid, so its crash must overwrite the shell's own clean record — clean means
            // the shell validated, and this one never did.
            if (terminal && state == "crash")
                return;
            state = terminalState;
            terminal = true;
            // A graceful shell exit flushed its final generation AFTER the final engine quit,
            // so nothing needs this side's copy of those steps — and one shell exit band later
            // the launch's flush cadence is gone, so a retained running record would let
            // BundleJournal's disk-direct cutoff freeze steps forever.
            if (terminalState == "clean")
                steps.Clear();
        }
        // Synchronous: the terminal record must be on disk before the marker releases.
        WriteNow(mayRun: false);
    }

    private void WriterLoop()
    {
        while (!disposed)
        {
            try
            {
                // The wait ends on a signal or on a timeout, so the file is rewritten at least
                // every 60 s, or every 1 s after a failure.
                signal.WaitOne(writeFailed ? Retry : Periodic);
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            // Dispose sets the flag before Set, so a wake caused by disposal never writes again.
            if (disposed)
                return;
            // A failed steady write (destroyed diagnostics folder, transient locked file) is
            // retried on the shorter cadence above — never on the state lock.
            if (!WriteNow(mayRun: true))
                return;
        }
    }

    /// <summary>The cross-instance owner token, or null. Never throws: the absolute write attempt must not skip on a broken supplier chain.</summary>
    private string? SafeOwner()
    {
        try
        {
            return owner();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Parses a previous session record (also the AssertionBinding external-scenario reader).</summary>
    internal static PreviousSession? ReadPrevious(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o)
                return null;
            // "background" reads as clean, and a leftover "running" means the last run never wrote
            // a terminal record; any other state rejects the whole file.
            var state = (string?)o["state"] switch
            {
                "clean" or "background" => "clean",
                "crash" => "crash",
                "running" => "unclean",
                _ => null
            };
            if (state is null)
                return null;
            // Grammar-checked before export (Version is resident
            // state): a corrupted value that looks like a token must not become visible speech
            // or the bagged problem shape.
            var version = (string?)o["version"];
            if (!BreadcrumbFilter.IsSemver(version))
                version = null;
            var uptime = 0L;
            // A negative, non-numeric or missing uptime becomes 0.
            if (o["uptime_s"] is JsonValue uv && uv.TryGetValue<long>(out var u) && u >= 0)
                uptime = u;
            var steps = new List<SessionStep>();
            if (o["steps"] is JsonArray arr)
                foreach (var node in arr.OfType<JsonObject>())
                {
                    var op = (string?)node["op"];
                    // Steps whose op fails the token check are skipped outright, not replaced with
                    // a default.
                    if (!DiagnosticsVocabulary.IsToken(op))
                        continue;
                    // Phase and ts are grammar-checked too: the bag's
                    // steps are plain JSON, so a corrupted value that parses as a token must not
                    // reach the exported bundle; DateTimeOffset.MinValue is the existing
                    // unknown-timestamp convention (Iso handles it; orders oldest).
                    var phase = (string?)node["phase"];
                    if (phase is not null && !DiagnosticsVocabulary.IsToken(phase))
                        phase = null;
                    var ts = DateTimeOffset.TryParse(
                        (string?)node["ts"], System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
                        ? t
                        : DateTimeOffset.MinValue;
                    steps.Add(new SessionStep(ts, op!, phase));
                }
            // A file with more than 40 steps keeps only its newest 40, matching the live cap.
            if (steps.Count > MaxSteps)
                steps = steps.Skip(steps.Count - MaxSteps).ToList();
            var owner = (string?)o["owner"];
            var lastStep = steps.Count > 0 ? steps[^1].Label : null;
            // last_step uses the same 48-character bound as LastProblem.
            if (lastStep is { Length: > 48 } l)
                lastStep = l[..48];
            return new PreviousSession(state, version, uptime, lastStep, steps,
                string.IsNullOrEmpty(owner) ? null : owner);
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // The flag is set before Set, so the woken writer sees it and exits without writing.
        disposed = true;
        try
        {
            signal.Set();
        }
        catch
        {
            // Dispose after the writer already exited: nothing is blocked on the signal.
        }
    }
}
