/*
 * Decides whether an automatic upload for a given reason may go ahead, and records when one did. A
 * map from reason to Unix seconds is read from the file into a cache on first use. ShouldUpload
 * only reads the map, while RecordUpload updates it and writes it back. Both take the same lock,
 * so the cache and the file are changed by one caller at a time. The file read, file write and
 * clock are constructor hooks that default to disk I/O and UTC now.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TerminalTags.Diagnostics;

/// <summary>
/// Auto-upload throttle: at most one upload per (terminate_reason) per hour.
/// Persisted to <c>diagnostic-throttle.json</c> in the config directory with mode 0600 so a
/// crash-loop can't hammer the endpoint across restarts.
///
/// Manual uploads do NOT consult this throttle and do NOT call <see cref="RecordUpload"/>; the
/// auto-only invariant is enforced by the caller (<see cref="DiagnosticUploader.UploadAutoAsync"/>).
/// </summary>
public sealed class DiagnosticThrottle
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    private readonly string filePath;
    private readonly Action<string, string> writeFile;
    private readonly Func<string, string?> readFile;
    private readonly Func<DateTimeOffset> now;
    private readonly object sync = new();

    /// <summary>
    /// Null until the first Load; after that it is the only copy consulted, so the file is read at
    /// most once per instance and later outside edits are not seen.
    /// </summary>
    private Dictionary<string, long>? cache;

    public DiagnosticThrottle(
        string? filePath = null,
        Action<string, string>? writeFile = null,
        Func<string, string?>? readFile = null,
        Func<DateTimeOffset>? now = null)
    {
        this.filePath = filePath ?? Path.Combine(Constants.ConfigDir, "diagnostic-throttle.json");
        this.writeFile = writeFile ?? WriteAllTextSecure;
        this.readFile = readFile ?? DefaultRead;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    private static string? DefaultRead(string path)
    {
        try
        {
            // A missing or unreadable file both yield null, which Load treats as an empty map.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    public bool ShouldUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            if (!map.TryGetValue(terminateReason, out var lastUnix))
            {
                return true;
            }
            var lastUtc = DateTimeOffset.FromUnixTimeSeconds(lastUnix);
            var delta = now() - lastUtc;
            // Example: last upload at 10:00 gives 10:59 false and 11:00 true. A negative delta
            // means the clock moved back past the stored time, and it also allows the upload
            // rather than blocking for an unknown span.
            return delta < TimeSpan.Zero || delta >= Window;
        }
    }

    public void RecordUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            map[terminateReason] = now().ToUnixTimeSeconds();
            Persist(map);
        }
    }

    private Dictionary<string, long> Load()
    {
        if (cache is not null) return cache;
        var raw = readFile(filePath);
        // An empty file, malformed JSON or a JSON null all start from an empty map, so every
        // reason is allowed.
        if (string.IsNullOrWhiteSpace(raw))
        {
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
            return cache;
        }
        try
        {
            cache = JsonSerializer.Deserialize<Dictionary<string, long>>(raw, JsonOptions)
                    ?? new Dictionary<string, long>(StringComparer.Ordinal);
        }
        catch
        {
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
        }
        return cache;
    }

    private void Persist(Dictionary<string, long> map)
    {
        // The cache is set before writing, so a failed write still throttles this process even
        // though nothing persists.
        cache = map;
        try
        {
            var json = JsonSerializer.Serialize(map, JsonOptions);
            writeFile(filePath, json);
        }
        catch
        {
            // Silent — best-effort persistence.
        }
    }

    private static void WriteAllTextSecure(string path, string contents)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Create truncates an existing file; UnixCreateMode only applies when the file is newly
        // created.
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using var stream = new FileStream(path, options);
        using var writer = new StreamWriter(stream);
        writer.Write(contents);
    }
}
