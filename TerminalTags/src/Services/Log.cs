using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TerminalTags.Services;

/// <summary>
/// In-memory diagnostic ring buffer for operator triage, mirrored to daily-rotated log files.
/// Entries are capped and messages are redacted before they are stored.
/// </summary>
public static class Log
{
    public const int Capacity = 200;

    /// <summary>File log retention window. Files older than this are pruned at startup.</summary>
    public const int RetentionDays = 7;

    /// <summary>Max bytes per log file before a sequenced rollover (~10 MB).</summary>
    private const long MaxFileBytes = 10L * 1024 * 1024;

    /// <summary>Filename prefix for the daily-rotated log files. Do not rename -
    /// PruneOldFiles depends on matching only app-owned files.</summary>
    private const string FilePrefix = "terminaltags";

    private static readonly object Gate = new();
    private static readonly LinkedList<DiagnosticLogEntry> Ring = new();

    // --- File-log rotation state (guarded by Gate) -------------------------
    private static bool _initialized;   // directory created + startup prune done
    private static DateTime _currentDayUtc;
    private static int _currentSequence;

    /// <summary>
    /// Optional bridge to remote crash telemetry; left null when nothing is wired.
    /// Invoked for warn/error entries only, outside the ring/file lock, with the
    /// redacted message and the original exception.
    /// </summary>
    public static Action<string, string, string, Exception>? FirehoseBridge { get; set; }

    public static bool VerboseModeEnabled { get; private set; }
    public static DateTimeOffset? VerboseEnabledAt { get; private set; }

    /// <summary>Records a debug diagnostic entry.</summary>
    public static void Debug(string category, string msg, Exception? ex = null) =>
        Add("debug", category, msg, ex);

    /// <summary>Records an informational diagnostic entry.</summary>
    public static void Info(string category, string msg) =>
        Add("info", category, msg, null);

    /// <summary>Records a warning diagnostic entry.</summary>
    public static void Warn(string category, string msg, Exception? ex = null) =>
        Add("warn", category, msg, ex);

    /// <summary>Records an error diagnostic entry.</summary>
    public static void Error(string category, string msg, Exception? ex = null) =>
        Add("error", category, msg, ex);

    public static void SetVerboseMode(bool enabled)
    {
        lock (Gate)
        {
            // The timestamp is set only on an off-to-on transition. Enabling again while already
            // on keeps the original time, so repeated calls cannot extend the 24h window.
            if (enabled && !VerboseModeEnabled)
            {
                VerboseEnabledAt = DateTimeOffset.UtcNow;
            }
            else if (!enabled)
            {
                VerboseEnabledAt = null;
            }
            VerboseModeEnabled = enabled;
        }
    }

    public static void RestoreVerboseMode(bool enabled, DateTimeOffset? enabledAt)
    {
        lock (Gate)
        {
            VerboseModeEnabled = enabled;
            // A restored disabled state always clears the timestamp. A restored enabled state with
            // a null timestamp never expires, because CheckVerboseExpiry requires HasValue.
            VerboseEnabledAt = enabled ? enabledAt : null;
        }
    }

    /// <summary>Disables verbose mode if enabled and expired (24h safety TTL).</summary>
    public static void CheckVerboseExpiry()
    {
        lock (Gate)
        {
            if (VerboseModeEnabled && VerboseEnabledAt.HasValue
                && (DateTimeOffset.UtcNow - VerboseEnabledAt.Value) > TimeSpan.FromHours(24))
            {
                VerboseModeEnabled = false;
                VerboseEnabledAt = null;
            }
        }
    }

    private static void Add(string level, string category, string msg, Exception? ex)
    {
        if (level == "debug")
        {
            // The 24h expiry is checked only when a debug entry arrives. With no debug traffic the
            // flag can stay set past its TTL until the next debug call or an explicit
            // CheckVerboseExpiry.
            CheckVerboseExpiry();
            // Debug entries are dropped entirely, both from the ring and from the file, while
            // verbose mode is off.
            if (!VerboseModeEnabled) return;
        }
        var ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        // Redaction runs before the lock and before the message is stored. The ring, the file and
        // the bridge therefore only ever see the redacted text, and a null message becomes empty.
        var message = LogRedaction.Redact(msg ?? "");
        var exType = ex?.GetType().Name;
        var exMsg = ex != null ? LogRedaction.Redact(ex.Message ?? "") : null;
        var entry = new DiagnosticLogEntry
        {
            Ts = ts,
            Level = level,
            Category = category ?? "",
            Msg = message,
            ExceptionType = exType,
            ExceptionMessage = exMsg,
        };
        lock (Gate)
        {
            Ring.AddLast(entry);
            // The ring holds at most Capacity (200) entries. The 201st add evicts the oldest
            // entry.
            while (Ring.Count > Capacity)
                Ring.RemoveFirst();

            // Write to file while in-memory ring updates under lock to keep ordering consistent.
            WriteLineToFile(entry, ex);
        }

        // Mirror warn/error to crash telemetry (best-effort; never let it throw).
        // This fires only for warn/error - normal operation stays remote-silent.
        if (level == "warn" || level == "error")
        {
            // The property is copied into a local so that a concurrent reassignment between the
            // null check and the call cannot cause a null invocation.
            var bridge = FirehoseBridge;
            if (bridge != null)
            {
                // This call runs outside Gate, so a bridge that logs again cannot deadlock. Any
                // exception it throws is swallowed.
                try { bridge(level, category ?? "", message, ex); }
                catch { /* forwarding is best-effort */ }
            }
        }
    }

    /// <summary>Snapshot of entries, oldest first, for the diagnostics report.</summary>
    public static List<Dictionary<string, object?>> LogBufferJson()
    {
        lock (Gate)
        {
            return Ring.Select(e => e.ToJsonObject()).ToList();
        }
    }

    /// <summary>Returns the most recent entries, oldest first.</summary>
    public static List<Dictionary<string, object?>> LogBufferJson(int maxEntries)
    {
        // Zero or a negative count returns an empty list without taking the lock.
        if (maxEntries <= 0) return new List<Dictionary<string, object?>>();
        lock (Gate)
        {
            // Asking for more entries than exist returns all of them. For example, with 200
            // entries and maxEntries 50 the first 150 are skipped.
            var skip = Math.Max(0, Ring.Count - maxEntries);
            return Ring.Skip(skip).Select(e => e.ToJsonObject()).ToList();
        }
    }

    public static int LogBufferCount
    {
        get
        {
            lock (Gate) return Ring.Count;
        }
    }

    public static void Clear()
    {
        // Only the in-memory ring is emptied. Log files on disk and the rotation state are left
        // untouched.
        lock (Gate)
            Ring.Clear();
    }

    /// <summary>
    /// Appends a single redacted line to the current log file. Must be called with
    /// <see cref="Gate"/> held (log rotation is serialized). Failures
    /// are swallowed - a broken/locked disk must never surface to the caller.
    /// </summary>
    private static void WriteLineToFile(DiagnosticLogEntry entry, Exception? ex)
    {
        try
        {
            EnsureInitialized();
            var levelTag = entry.Level switch
            {
                "error" => "ERR",
                "warn" => "WRN",
                "debug" => "DBG",
                _ => "INF",
            };
            var sb = new StringBuilder();
            sb.Append(entry.Ts).Append(' ')
              .Append(levelTag).Append(" t").Append(Environment.CurrentManagedThreadId).Append(' ')
              .Append(entry.Category).Append(": ").Append(entry.Msg);
            if (ex != null)
                sb.Append(Environment.NewLine).Append(LogRedaction.Redact(ex.ToString()));
            sb.AppendLine();
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());

            var path = CurrentFilePath();

            // Size-based rollover: a file that would go over the cap with this line
            // gets a new sequenced name BEFORE the line is written.
            var current = new FileInfo(path);
            // Rollover happens only when the file already exists and this line would push it past
            // MaxFileBytes, so a single line larger than the cap still goes into a fresh file. The
            // sequence only ever increases within a day, so a rolled file is never appended to
            // again.
            if (current.Exists && current.Length + bytes.Length > MaxFileBytes)
            {
                _currentSequence++;
                path = CurrentFilePath();
            }

            // FileShare.Read lets other readers open the log while this write holds it.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            stream.Write(bytes, 0, bytes.Length);
        }
        catch
        {
            // Ignore I/O errors (disk full, locked file, etc.).
        }
    }

    /// <summary>
    /// First touch only (call with Gate held): ensures the logs directory exists and,
    /// exactly once per process run, prunes files older than the retention window.
    /// Also resets sequence when the UTC day changes.
    /// </summary>
    private static void EnsureInitialized()
    {
        var today = DateTime.UtcNow.Date;
        // The day check runs on every write, so crossing UTC midnight resets the sequence to 0 and
        // starts a new dated file. Pruning still happens only on the first call of the process
        // run.
        if (_initialized && today == _currentDayUtc)
            return;

        Directory.CreateDirectory(AppPaths.LogsDirectory);
        if (!_initialized)
        {
            PruneOldFiles();
            _initialized = true;
        }
        // Reaching here means either first use or a new UTC day. Both cases restart numbering at
        // the base file name.
        _currentDayUtc = today;
        _currentSequence = 0;
    }

    /// <summary>
    /// Current log file path for the UTC day, accounting for size-rotation sequences:
    ///   sequence 0: terminaltags-YYYY-MM-dd.log
    ///   sequence n: terminaltags-YYYY-MM-dd.{n}.log
    /// </summary>
    private static string CurrentFilePath()
    {
        var day = _currentDayUtc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var name = _currentSequence == 0
            ? $"{FilePrefix}-{day}.log"
            : $"{FilePrefix}-{day}.{_currentSequence}.log";
        return Path.Combine(AppPaths.LogsDirectory, name);
    }

    /// <summary>
    /// Deletes app-owned diagnostic log files (matching terminaltags-*.log) whose
    /// last-write time (UTC) is before the start of the current UTC day minus RetentionDays days.
    /// </summary>
    private static void PruneOldFiles()
    {
        try
        {
            var dir = new DirectoryInfo(AppPaths.LogsDirectory);
            if (!dir.Exists) return;
            // The cutoff is midnight UTC minus 7 days. If today is the 10th, files last written
            // before the 3rd at 00:00 are deleted.
            var cutoff = DateTime.UtcNow.Date.AddDays(-RetentionDays);
            // Only files matching this prefix are considered, so other files in the logs directory
            // are never removed.
            foreach (var f in dir.EnumerateFiles($"{FilePrefix}-*.log"))
            {
                try
                {
                    if (f.LastWriteTimeUtc < cutoff)
                        f.Delete();
                }
                catch
                {
                    // Best-effort per file (permissions, in use, etc.)
                }
            }
        }
        catch
        {
            // Directory enumeration failures must not surface.
        }
    }
}
