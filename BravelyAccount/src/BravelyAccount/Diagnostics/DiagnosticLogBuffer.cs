using BravelyAccount.Diagnostics;
using TerminalTags.Services;

namespace TerminalTags.Diagnostics;

/// <summary>
/// The process-wide ring of recent log lines that the diagnostic report carries. Lines are
/// redacted before they are stored; debug lines are kept only while verbose logging is on, which
/// turns itself off after 24 hours. The account library and the app write to the one
/// <see cref="Shared"/> buffer.
/// </summary>
public sealed class DiagnosticLogBuffer
{
    public const int Capacity = 200;
    private static readonly TimeSpan VerboseLifetime = TimeSpan.FromHours(24);
    private static readonly Lazy<RedactionContext> Machine = new(() => RedactionContext.ForThisMachine());
    private static readonly object VerboseGate = new();
    private static DateTimeOffset? verboseSince;

    public static DiagnosticLogBuffer Shared { get; } = new();

    private readonly object gate = new();
    private readonly LinkedList<DiagnosticLogEntry> ring = new();

    public static bool IsVerboseEnabled
    {
        get
        {
            lock (VerboseGate)
            {
                if (verboseSince is { } since && DateTimeOffset.UtcNow - since > VerboseLifetime)
                    verboseSince = null;
                return verboseSince is not null;
            }
        }
    }

    /// <summary>Turning it on while already on keeps the first time, so the 24 hours are not extended.</summary>
    public static void SetVerboseEnabled(bool enabled)
    {
        lock (VerboseGate)
            verboseSince = enabled ? verboseSince ?? DateTimeOffset.UtcNow : null;
    }

    public void Info(string category, string message) => Add("info", category, message);

    public void Warn(string category, string message, Exception? ex = null) => Add("warn", category, message, ex);

    /// <summary>Adds one line at level debug, info, warn or error; the oldest line leaves once the ring is full.</summary>
    public void Add(string level, string category, string message, Exception? ex = null)
    {
        if (level == "debug" && !IsVerboseEnabled) return;
        var entry = new DiagnosticLogEntry
        {
            Ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
            Level = level,
            Category = category ?? "",
            Msg = Redact(message),
            ExceptionType = ex?.GetType().Name,
            ExceptionMessage = ex is null ? null : Redact(ex.Message),
        };
        lock (gate)
        {
            ring.AddLast(entry);
            while (ring.Count > Capacity) ring.RemoveFirst();
        }
        if (level is "warn" or "error")
        {
            try { Problem?.Invoke(entry); }
            catch { /* a listener never breaks logging */ }
        }
    }

    /// <summary>Raised, after the line is stored, for each warn or error line (the error firehose listens).</summary>
    internal event Action<DiagnosticLogEntry>? Problem;

    /// <summary>Every line held, oldest first.</summary>
    public IReadOnlyList<DiagnosticLogEntry> Snapshot()
    {
        lock (gate) return ring.ToList();
    }

    /// <summary>The newest <paramref name="count"/> lines, oldest first.</summary>
    public IReadOnlyList<DiagnosticLogEntry> SnapshotNewest(int count)
    {
        lock (gate) return ring.Skip(Math.Max(0, ring.Count - Math.Max(0, count))).ToList();
    }

    private static string Redact(string? text) => DiagnosticsRedactor.Redact(text ?? "", Machine.Value);
}
