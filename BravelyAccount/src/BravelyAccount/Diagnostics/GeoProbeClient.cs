using System.Net.Http.Json;

namespace BravelyAccount.Diagnostics;

/// <summary>Asks the identity service which region this install is in, for the EU gate of error reports.</summary>
public sealed class GeoProbeClient(HttpClient? http = null)
{
    public static readonly string GeoUrl = ErrorFirehoseClient.ServiceBase + "/api/geo";

    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>The region; a body without one reads as non-EU with no country.</summary>
    public async Task<GeoResult> ProbeAsync(CancellationToken ct = default) =>
        await (http ?? SharedHttp).GetFromJsonAsync<GeoResult>(GeoUrl, ct).ConfigureAwait(false)
        ?? new GeoResult(null, false);
}
