using System.Net.Http.Json;
using TerminalTags.Diagnostics;
using TerminalTags.Services;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// Sends anonymous error reports: the exception types of the warn/error lines the shared
/// <see cref="DiagnosticLogBuffer"/> receives, batched, while <see cref="Consent"/> is on. The
/// region is resolved once per install first, so EU installs start off.
/// </summary>
public sealed class ErrorFirehoseClient
{
    /// <summary><c>BRAVELY_SERVICE_URL</c> names another host (a local stand-in).</summary>
    public static readonly string FirehoseUrl = ServiceBase + "/api/errors";

    internal static string ServiceBase => Environment.GetEnvironmentVariable("BRAVELY_SERVICE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://identity.service.example";
    internal const int MaxBatch = 20;
    private static readonly TimeSpan GeoProbeCap = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan FlushDelay = TimeSpan.FromSeconds(5);
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string installId;
    private readonly HttpClient http;
    private readonly object gate = new();
    private readonly List<ErrorBatchEntry> pending = [];
    private bool flushQueued;

    /// <summary>The running client, once <see cref="InitAsync"/> has started; null before.</summary>
    public static ErrorFirehoseClient? Shared { get; private set; }

    public ErrorTelemetryConsent Consent { get; }

    public ErrorFirehoseClient(IBravelyStorage storage, string installId) : this(storage, installId, null) { }

    internal ErrorFirehoseClient(IBravelyStorage storage, string installId, HttpClient? http)
    {
        ArgumentNullException.ThrowIfNull(storage);
        Consent = new ErrorTelemetryConsent(storage);
        this.installId = installId ?? string.Empty;
        this.http = http ?? SharedHttp;
    }

    /// <summary>
    /// Becomes <see cref="Shared"/>, resolves the region if this install has none yet (a failed
    /// probe counts as non-EU) and starts listening to the shared log buffer.
    /// </summary>
    public async Task InitAsync(CancellationToken ct = default)
    {
        Shared = this;
        if (!await Consent.IsRegionResolvedAsync(ct).ConfigureAwait(false))
        {
            GeoResult geo;
            try
            {
                using var cap = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cap.CancelAfter(GeoProbeCap);
                geo = await new GeoProbeClient(http).ProbeAsync(cap.Token).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                geo = new GeoResult(null, false);
            }
            await Consent.ResolveRegionAsync(geo, ct).ConfigureAwait(false);
        }
        DiagnosticLogBuffer.Shared.Problem -= Capture;
        DiagnosticLogBuffer.Shared.Problem += Capture;
    }

    /// <summary>Queues the error type of a warn/error line that carries an exception; the first one schedules a flush.</summary>
    internal void Capture(DiagnosticLogEntry entry)
    {
        if (entry.ExceptionType is null) return;
        lock (gate)
        {
            if (pending.Count >= MaxBatch) return;
            pending.Add(new ErrorBatchEntry(entry.Ts, entry.Level, entry.Category, entry.ExceptionType));
            if (flushQueued) return;
            flushQueued = true;
        }
        _ = Task.Delay(FlushDelay).ContinueWith(_ => FlushAsync(CancellationToken.None), TaskScheduler.Default).Unwrap();
    }

    /// <summary>Sends what is queued when consent is on, and drops it when off. Never throws; false when nothing was sent.</summary>
    internal async Task<bool> FlushAsync(CancellationToken ct)
    {
        List<ErrorBatchEntry> errors;
        lock (gate)
        {
            errors = [.. pending];
            pending.Clear();
            flushQueued = false;
        }
        try
        {
            if (errors.Count == 0 || !await Consent.IsEnabledAsync(ct).ConfigureAwait(false)) return false;
            var batch = new ErrorBatch(installId, System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                Environment.OSVersion.VersionString, errors);
            using var response = await http.PostAsJsonAsync(FirehoseUrl, batch, FirehoseJsonContext.Default.ErrorBatch, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
