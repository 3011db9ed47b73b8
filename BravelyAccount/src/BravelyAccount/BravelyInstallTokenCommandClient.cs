/*
 * Runs install-token commands (create, list, revoke one and revoke all) using the session stored
 * on this device. Each command first reads credentials from storage, resolving key names through a
 * successor manifest. It then builds an AuthClient with a fresh DPoP signer, which is disposed
 * once the call finishes. A missing, unreadable, expired or signed-out session and a 401 response
 * all surface as BravelyNotSignedInException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using BravelyAccount.Internal;

namespace BravelyAccount;

public sealed class BravelyInstallTokenCommandClient : IDisposable
{
    private readonly BravelyConfig config;
    private readonly IBravelyStorage storage;
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    internal TimeProvider Clock { get; set; } = TimeProvider.System;
    public BravelyInstallTokenCommandClient(BravelyConfig config, IBravelyStorage? storage = null, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        this.config = config;
        this.storage = storage ?? BravelyStorageFactory.CreateDefault(config.AppSlug);
        // A client built here gets the throttling handler and a 30-second timeout, and is marked
        // as owned so that Dispose releases it; a passed-in client is never disposed.
        if (http is null) { this.http = new(new IdentityThrottleHandler { InnerHandler = new HttpClientHandler() }) { Timeout = TimeSpan.FromSeconds(30) }; ownsHttp = true; }
        else this.http = http;
    }

    public Task<BravelyCreatedInstallToken> CreateInstallTokenAsync(
        int? expiresInMinutes = null,
        int? maxUses = null,
        string? label = null,
        CancellationToken ct = default) =>
        CallAsync(
            async (client, bas) => await client.CreateInstallTokenAsync(
                bas,
                expiresInMinutes,
                maxUses,
                label,
                ct).ConfigureAwait(false),
            ct);

    public Task<IReadOnlyList<BravelyInstallTokenSummary>> ListInstallTokensAsync(CancellationToken ct = default) =>
        CallAsync(async (client, bas) => await client.ListInstallTokensAsync(bas, ct).ConfigureAwait(false), ct);

    public async Task RevokeInstallTokenAsync(string id, CancellationToken ct = default)
    {
        // The id is checked before any storage read, so a blank id fails without touching
        // credentials.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        await CallAsync(async (client, bas) =>
            await client.RevokeInstallTokensAsync(bas, id, ct).ConfigureAwait(false),
            ct).ConfigureAwait(false);
    }

    public Task<int> RevokeAllInstallTokensAsync(CancellationToken ct = default) =>
        CallAsync(async (client, bas) => await client.RevokeInstallTokensAsync(bas, null, ct).ConfigureAwait(false), ct);

    private async Task<T> CallAsync<T>(
        Func<AuthClient, string, Task<T>> call,
        CancellationToken ct)
    {
        var credentials = await ReadCredentialsAsync(ct).ConfigureAwait(false);
        // The signer stays alive until the awaited call below completes, including when that call
        // throws.
        using var dpop = credentials.Signer;
        var client = new AuthClient(http, config, signer: dpop);
        try { return await call(client, credentials.Bas).ConfigureAwait(false); }
        catch (BravelyApiException ex) when (ex.StatusCode == 401) { throw new BravelyNotSignedInException(ex); }
    }

    private async Task<(string Bas, DPoPSigner Signer)> ReadCredentialsAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var successors = await SuccessorManifest.LoadAsync(storage).ConfigureAwait(false);
        async Task<byte[]?> ReadAsync(string name)
        {
            try { return await storage.GetSecretAsync(successors.Resolve(name), ct).ConfigureAwait(false); }
            catch (BravelyStorageUnreadableException ex) { throw new BravelyNotSignedInException(innerException: ex); }
        }
        // The signed-out marker is checked first, so it wins even when a token and key are still
        // stored.
        if (await ReadAsync("signed_out.v1").ConfigureAwait(false) is not null)
            throw new BravelyNotSignedInException();
        var bas = Decode(await ReadAsync(BasKey).ConfigureAwait(false))
            ?? throw new BravelyNotSignedInException();
        var metaBytes = await ReadAsync(SessionMetaKey).ConfigureAwait(false);
        if (metaBytes is not null)
        {
            SessionMeta? meta = null;
            // Malformed metadata is ignored and treated as having no expiry, instead of failing
            // the command.
            try { meta = JsonSerializer.Deserialize(metaBytes, AccountJsonContext.Default.SessionMeta); }
            catch (JsonException) { }
            // An expiry equal to the current time already counts as expired.
            if (meta?.ExpiresAt is { } expires && expires <= Clock.GetUtcNow())
                throw new BravelyNotSignedInException();
        }
        var keyBytes = await ReadAsync("dpop.key.v1").ConfigureAwait(false)
            ?? throw new BravelyNotSignedInException();
        // A stored key that can't be loaded is treated as a broken session, not a crash.
        try { return (bas, DPoPSigner.FromStoredKey(keyBytes)); }
        catch (System.Security.Cryptography.CryptographicException ex) { throw new BravelyNotSignedInException(innerException: ex); }
    }

    private static string? Decode(byte[]? bytes)
    {
        if (bytes is null) return null;
        try
        {
            // Decoding is strict, so invalid UTF-8 throws and becomes null. A blank value also
            // becomes null: a stored single space gives null, and so a not-signed-in error.
            var value = new System.Text.UTF8Encoding(false, true).GetString(bytes);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (System.Text.DecoderFallbackException) { return null; }
    }
    private const string BasKey = "bas.v1";
    private const string SessionMetaKey = "session_meta.v1";
    public void Dispose() { if (ownsHttp) http.Dispose(); }
}
