using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using TerminalTags.Services;

namespace TerminalTags.Diagnostics;

/// <summary>
/// Builds and POSTs diagnostic reports to the identity service. Reports are a zip containing a
/// single <c>diagnostic.json</c> entry, delivered as the <c>blob</c> multipart field with a small
/// <c>metadata</c> companion.
///
/// - Manual upload: bearer from the account session accessor; the caller shows a confirmation
///   dialog and surfaces failure to the user.
/// - Auto upload: reachability probe — any HTTP response from <c>/health</c> counts as
///   reachable, connection errors / timeouts as unreachable; skip silently on unreachable;
///   per-reason hourly throttle; fire-and-forget — never surface failure.
/// - The log ring buffer is captured at upload time.
/// - Zip is bounded by <see cref="MaxZipBytes"/> (5 MB). If a report would exceed that, drop
///   oldest log lines first.
/// - Multipart: <c>metadata</c> part is text/plain JSON (small), <c>blob</c> part is application/zip.
///
/// Metadata <c>extra</c> carries Linux-specific extras: <c>x11_available</c>, <c>backend_active</c>,
/// <c>session_type</c>.
/// </summary>
public sealed class DiagnosticUploader
{
    /// <summary>Diagnostic upload URL on the unified identity service (<c>TERMINALTAGS_SERVICE_URL</c> names another host).</summary>
    public static readonly string DiagnosticsUrl = (AnalyticsService.ServiceUrl ?? "https://identity.service.example") + "/diagnostics";

    /// <summary>Pre-upload reachability target. Any HTTP response counts as reachable;
    /// connection errors / timeouts count as unreachable.</summary>
    public static readonly string HealthUrl = (AnalyticsService.ServiceUrl ?? "https://identity.service.example") + "/health";

    /// <summary>
    /// Linked with the caller's token so either the 3 s cap or caller cancellation ends the probe.
    /// </summary>
    private static readonly TimeSpan ReachabilityTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Identity service caps zip at 5 MB.</summary>
    private const long MaxZipBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Cap on the UTF-8 size of the serialized metadata part, not on characters.
    /// </summary>
    private const int MetadataMaxBytes = 16 * 1024;
    private const int OsVersionMaxChars = 128;

    private const string ClientKind = "terminaltags-linux";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>Shared HttpClient. Same lifetime as the process.</summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    private readonly Func<Task<string?>> basAccessor;
    private readonly Func<DiagnosticAppStats?> statsProvider;
    private readonly DiagnosticThrottle throttle;
    private readonly DiagnosticLogBuffer logBuffer;
    private readonly Func<bool> diagnosticsEnabled;
    private readonly HttpClient http;
    private readonly Func<DateTimeOffset> now;

    /// <summary>
    /// 0 = idle, 1 = a manual upload is running; swapped atomically to allow only one at a time.
    /// </summary>
    private int manualInFlight;

    public DiagnosticUploader(
        Func<Task<string?>> basAccessor,
        Func<DiagnosticAppStats?> statsProvider,
        Func<bool> diagnosticsEnabled,
        DiagnosticThrottle? throttle = null,
        DiagnosticLogBuffer? logBuffer = null,
        HttpClient? httpClient = null,
        Func<DateTimeOffset>? now = null)
    {
        this.basAccessor = basAccessor;
        this.statsProvider = statsProvider;
        this.diagnosticsEnabled = diagnosticsEnabled;
        this.throttle = throttle ?? new DiagnosticThrottle();
        this.logBuffer = logBuffer ?? DiagnosticLogBuffer.Shared;
        http = httpClient ?? SharedHttp;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    // ─────────────────────────────────────────────────────────────────────
    // Public API
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Manual upload — returns the server-issued short code on success. Throws an
    /// <see cref="InvalidOperationException"/> when there is no signed-in user; throws
    /// <see cref="HttpRequestException"/> on a non-success response with the server-supplied
    /// error message when present. The caller shows the failure dialog.
    /// </summary>
    public async Task<string?> UploadManualAsync(CancellationToken ct = default)
    {
        // A second concurrent manual request throws instead of queuing, so the user cannot send
        // duplicate reports by double-clicking.
        if (Interlocked.CompareExchange(ref manualInFlight, value: 1, comparand: 0) != 0)
        {
            throw new InvalidOperationException("A diagnostic report is already being sent.");
        }

        try
        {
            var bearer = await basAccessor().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                throw new InvalidOperationException("Sign in to Terminal Tags before sending a report.");
            }

            var metadata = BuildMetadata(kind: "manual", terminateReason: null);
            var blob = BuildBlob();
            var body = await PostAsync(bearer, metadata.Json, blob, metadata.SessionId, ct).ConfigureAwait(false);
            var shortCode = ExtractShortCode(body);
            logBuffer.Add("info", "diagnostics", shortCode is null
                ? "Diagnostic report sent."
                : $"Diagnostic report sent: {shortCode}", null);
            return shortCode;
        }
        finally
        {
            // Released in finally so a thrown sign-in or HTTP error does not leave manual uploads
            // blocked.
            Interlocked.Exchange(ref manualInFlight, value: 0);
        }
    }

    /// <summary>
    /// Auto upload — fire-and-forget. Skips silently when diagnostics are disabled, when there is
    /// no <c>bas_access_token</c> (user logged out), when the throttle blocks the
    /// per-reason hour window, when the pre-upload reachability probe fails, or on any
    /// transport failure. Records a throttle entry only when the request returned 2xx.
    /// </summary>
    public async Task UploadAutoAsync(string terminateReason, CancellationToken ct = default)
    {
        try
        {
            if (!diagnosticsEnabled())
            {
                logBuffer.Add("debug", "diagnostics", "Auto-upload skipped — diagnostics disabled.", null);
                return;
            }

            // Throttle is checked before the token and probe, so throttled calls make no network
            // request.
            if (!throttle.ShouldUpload(terminateReason))
            {
                logBuffer.Add("debug", "diagnostics",
                    $"Auto-upload throttled for reason={terminateReason} (1/hr).", null);
                return;
            }

            // bas_access_token rides the same bearer path as the manual flow; a logged-out user
            // arrives here as an empty token.
            var bearer = await basAccessor().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                return;
            }

            if (!await IsReachableAsync(ct).ConfigureAwait(false))
            {
                logBuffer.Add("debug", "diagnostics",
                    "Auto-upload skipped — diagnostics endpoint unreachable.", null);
                return;
            }

            var metadata = BuildMetadata(kind: "auto", terminateReason: terminateReason);
            var blob = BuildBlob();
            await PostAsync(bearer, metadata.Json, blob, metadata.SessionId, ct).ConfigureAwait(false);
            // Recorded only after PostAsync returns, which requires a 2xx; any failure jumps to
            // the catch and leaves the reason eligible for retry.
            throttle.RecordUpload(terminateReason);
        }
        catch (Exception ex)
        {
            // Auto path is fire-and-forget — never bubble. Surface only via the local log buffer.
            logBuffer.Add("debug", "diagnostics",
                $"Auto-upload failed for reason={terminateReason}.", ex);
        }
    }

    /// <summary>
    /// Lightweight reachability probe. Issues a HEAD <see cref="HealthUrl"/>
    /// with a short timeout. Any HTTP response counts as reachable; connection errors /
    /// timeouts count as unreachable.
    /// </summary>
    private async Task<bool> IsReachableAsync(CancellationToken ct)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(ReachabilityTimeout);
            using var req = new HttpRequestMessage(HttpMethod.Head, HealthUrl);
            using var resp = await http.SendAsync(req, timeoutCts.Token).ConfigureAwait(false);
            // Any status code, including 4xx/5xx, counts as reachable; only exceptions (connection
            // error, timeout, cancel) mean unreachable.
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Internals
    // ─────────────────────────────────────────────────────────────────────

    internal readonly record struct MetadataResult(string Json, string? SessionId);

    internal MetadataResult BuildMetadata(string kind, string? terminateReason)
    {
        var stats = statsProvider();
        var dict = new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["session_id"] = null,
            ["client_kind"] = ClientKind,
            ["client_version"] = Truncate(Constants.Version, 64),
            ["client_role"] = null,
            ["os_version"] = ResolveOsVersion(),
            ["terminate_reason"] = kind == "auto" ? Truncate(terminateReason, 64) : null,
            ["codec"] = null,
            ["extra"] = BuildExtra(stats),
        };

        var json = JsonSerializer.Serialize(dict, JsonOptions);
        // Measured in UTF-8 bytes because the multipart body is UTF-8 encoded.
        if (Encoding.UTF8.GetByteCount(json) > MetadataMaxBytes)
        {
            // Extremely unlikely with our small shape — but defensively drop extra on overflow.
            dict["extra"] = new Dictionary<string, object?>();
            json = JsonSerializer.Serialize(dict, JsonOptions);
        }

        // SessionId is always null here, so BlobFileName falls back to a timestamp.
        return new MetadataResult(json, null);
    }

    private static Dictionary<string, object?> BuildExtra(DiagnosticAppStats? stats)
    {
        var extra = new Dictionary<string, object?>();
        if (stats is null)
        {
            return extra;
        }
        extra["tag_count"] = stats.TagCount;
        extra["attached_tag_count"] = stats.AttachedTagCount;
        extra["x11_available"] = stats.X11Available;
        extra["backend_active"] = stats.BackendActive;
        extra["session_type"] = stats.SessionType;
        return extra;
    }

    internal static string ResolveOsVersion()
    {
        // Prefer the distro's pretty name on Linux; fall back to RuntimeInformation.OSDescription.
        string descriptor;
        var osRelease = ReadOsReleasePrettyName();
        var description = RuntimeInformation.OSDescription;
        if (!string.IsNullOrWhiteSpace(osRelease))
        {
            // Example: "Ubuntu 24.04 LTS (Linux 6.8.0-…)"; the kernel string is appended only when
            // present.
            descriptor = string.IsNullOrWhiteSpace(description)
                ? osRelease!
                : $"{osRelease} ({description})";
        }
        else
        {
            descriptor = string.IsNullOrWhiteSpace(description)
                ? RuntimeInformation.RuntimeIdentifier
                : description;
        }
        return CapOsVersion(descriptor, OsVersionMaxChars);
    }

    internal static string CapOsVersion(string value, int maxChars)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Newlines are flattened first so the value stays a single line and the length check
        // counts the final text.
        value = value.Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (value.Length <= maxChars) return value;
        // Keeps room for the "..." suffix so the result is exactly maxChars; e.g. 200 chars with
        // max 128 gives 125 chars plus "...". Max 0 to guard tiny caps.
        var keep = Math.Max(0, maxChars - 3);
        return value[..keep] + "...";
    }

    private static string? ReadOsReleasePrettyName()
    {
        // /etc/os-release is checked before /usr/lib/os-release; the first non-blank PRETTY_NAME
        // wins.
        foreach (var path in new[] { "/etc/os-release", "/usr/lib/os-release" })
        {
            try
            {
                if (!File.Exists(path)) continue;
                foreach (var line in File.ReadLines(path))
                {
                    if (!line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal)) continue;
                    // Strips surrounding quotes, e.g. PRETTY_NAME="Fedora Linux 40" gives Fedora
                    // Linux 40.
                    var raw = line["PRETTY_NAME=".Length..].Trim().Trim('"');
                    if (!string.IsNullOrWhiteSpace(raw)) return raw;
                }
            }
            catch
            {
                // Probe failures fall through to RuntimeInformation.
            }
        }
        return null;
    }

    internal byte[] BuildBlob()
    {
        var fullSnapshot = logBuffer.Snapshot();
        var take = fullSnapshot.Count;
        // Iteratively reduce if over the zip cap. Each pass drops 10% of the oldest entries.
        while (true)
        {
            // The full snapshot is reused on the first pass; later passes re-read the newest
            // entries from the live buffer, so lines added meanwhile may appear.
            var snapshot = take >= fullSnapshot.Count
                ? fullSnapshot
                : logBuffer.SnapshotNewest(take);
            var json = SerializeDiagnosticJson(snapshot);
            var zipBytes = ZipSingleEntry("diagnostic.json", json);
            // take == 0 ends the loop even if still over the cap, so a report with no logs is
            // still returned rather than looping forever.
            if (zipBytes.Length <= MaxZipBytes || take == 0)
            {
                return zipBytes;
            }
            // Drops 10% per pass with a minimum of 1, e.g. 1000 → 900 → 810, and 5 → 4 → 3 near
            // the end.
            take = Math.Max(0, take - Math.Max(1, take / 10));
        }
    }

    private string SerializeDiagnosticJson(IReadOnlyList<DiagnosticLogEntry> logEntries)
    {
        var stats = statsProvider();
        // Fixed UTC format with milliseconds and a Z suffix, e.g. 2000-01-01T00:00:00.000Z shape.
        var generatedAt = now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        var doc = new Dictionary<string, object?>
        {
            ["schema_version"] = 1,
            ["captured_at"] = generatedAt,
            ["log_buffer"] = logEntries.Select(e =>
            {
                var entry = new Dictionary<string, object?>
                {
                    ["ts"] = e.Ts,
                    ["level"] = e.Level,
                    ["category"] = e.Category,
                    ["msg"] = e.Msg,
                };
                if (!string.IsNullOrEmpty(e.ExceptionType)) entry["exception_type"] = e.ExceptionType;
                if (!string.IsNullOrEmpty(e.ExceptionMessage)) entry["exception_message"] = e.ExceptionMessage;
                return entry;
            }).ToList(),
            ["stats"] = new Dictionary<string, object?>
            {
                ["app"] = new Dictionary<string, object?>
                {
                    ["version"] = Constants.Version,
                    ["platform"] = ClientKind,
                    ["session_id"] = null,
                },
                ["extra"] = BuildExtra(stats),
            },
        };
        return JsonSerializer.Serialize(doc, JsonOptions);
    }

    private static byte[] ZipSingleEntry(string entryName, string content)
    {
        using var ms = new MemoryStream();
        // The archive must be disposed before ToArray so the central directory is written;
        // leaveOpen keeps the MemoryStream usable.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            using var entryStream = entry.Open();
            var bytes = Encoding.UTF8.GetBytes(content);
            entryStream.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    private async Task<string> PostAsync(
        string bearer,
        string metadataJson,
        byte[] blob,
        string? sessionId,
        CancellationToken ct)
    {
        // Random per-request boundary so it cannot collide with bytes inside the zip or metadata.
        var boundary = "----terminaltags-linux-" + Guid.NewGuid().ToString("N");
        var blobFileName = BlobFileName(sessionId);
        var body = BuildMultipartBody(boundary, metadataJson, blob, blobFileName);

        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        content.Headers.ContentType!.Parameters.Add(new NameValueHeaderValue("boundary", boundary));
        // Body is fully buffered, so an exact length is sent rather than chunked encoding.
        content.Headers.ContentLength = body.LongLength;

        using var req = new HttpRequestMessage(HttpMethod.Post, DiagnosticsUrl)
        {
            Content = content,
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        var responseBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // The server's "error" string becomes the exception message; if absent, the message is
            // null and HttpRequestException uses its default text.
            throw new HttpRequestException(ExtractServerError(responseBody));
        }
        return responseBody;
    }

    private string BlobFileName(string? sessionId)
    {
        var token = string.IsNullOrWhiteSpace(sessionId)
            ? now().ToUnixTimeSeconds().ToString()
            : sessionId!;
        return $"terminaltags-linux-{token}.zip";
    }

    /// <summary>
    /// Multipart shape — metadata first (small), blob second (binary zip).
    /// </summary>
    internal static byte[] BuildMultipartBody(string boundary, string metadataJson, byte[] blob, string blobFileName)
    {
        var metadataBytes = Encoding.UTF8.GetBytes(metadataJson);
        var crlf = new byte[] { 0x0D, 0x0A };
        // Pre-sizes for headers (about 256 bytes) plus both payloads to avoid buffer regrowth.
        using var body = new MemoryStream(256 + metadataBytes.Length + blob.Length);

        void WriteAscii(string s)
        {
            var bytes = Encoding.ASCII.GetBytes(s);
            body.Write(bytes, 0, bytes.Length);
        }

        WriteAscii($"--{boundary}\r\n");
        WriteAscii("Content-Disposition: form-data; name=\"metadata\"\r\n");
        WriteAscii("Content-Type: text/plain\r\n");
        WriteAscii("\r\n");
        body.Write(metadataBytes, 0, metadataBytes.Length);
        body.Write(crlf, 0, crlf.Length);

        WriteAscii($"--{boundary}\r\n");
        WriteAscii($"Content-Disposition: form-data; name=\"blob\"; filename=\"{blobFileName}\"\r\n");
        WriteAscii("Content-Type: application/zip\r\n");
        WriteAscii("\r\n");
        body.Write(blob, 0, blob.Length);
        body.Write(crlf, 0, crlf.Length);

        // The closing boundary needs the trailing "--" to end the multipart body.
        WriteAscii($"--{boundary}--\r\n");
        return body.ToArray();
    }

    internal static string? ExtractShortCode(string? body)
    {
        try
        {
            // Null or empty body throws inside Parse and is swallowed, giving null.
            using var doc = JsonDocument.Parse(body ?? "");
            if (doc.RootElement.TryGetProperty("short_code", out var el)
                && el.ValueKind == JsonValueKind.String)
            {
                return el.GetString();
            }
        }
        catch { /* swallow — keep body for caller to log */ }
        return null;
    }

    internal static string? ExtractServerError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var el)
                && el.ValueKind == JsonValueKind.String)
            {
                return el.GetString();
            }
        }
        catch
        {
            return null;
        }
        return null;
    }

    private static string? Truncate(string? value, int maxChars)
    {
        if (value is null) return null;
        // Counts UTF-16 code units, so a surrogate pair at the cut can be split.
        return value.Length > maxChars ? value[..maxChars] : value;
    }
}
