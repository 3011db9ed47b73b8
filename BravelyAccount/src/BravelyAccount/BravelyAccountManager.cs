/*
 * Manages one app's account session: it holds the access token (BAS) and refresh token in memory
 * and in IBravelyStorage, restores or refreshes them at launch, and reads, caches and publishes
 * entitlement and trial state. SignInAsync, RestoreWithResultAsync, SignOutAsync and the refresh
 * paths take sessionLock, a non-reentrant SemaphoreSlim, so code that already holds it calls
 * FetchAndApplyEntitlementsAsync or TryRefreshSessionCoreAsync directly rather than public methods
 * that may lock again. Entitlement reads prefer a fresh EntitlementCache entry keyed by the DPoP
 * thumbprint and, on throttling or network errors, fall back to it or keep the current list.
 * Public state properties are written through SetField, which raises PropertyChanged.
 */
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using BravelyAccount.Internal;

namespace BravelyAccount;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable
{
	/// <summary>
	/// SignedInOffline means Account was loaded from storage after a transport or API failure;
	/// FetchAndApplyEntitlementsAsync and WaitForActivationAsync lift it back to SignedIn once a
	/// live read succeeds.
	/// </summary>
	public enum State { SignedOut, SigningIn, SignedIn, SignedInOffline, Failed }

	/// <summary>
	/// Storage keys for the access token, refresh token, serialized account and SessionMeta;
	/// SignOutAsync removes all four.
	/// </summary>
	private const string BasKey = "bas.v1";
	private const string RefreshKey = "refresh.v1";
	private const string AccountKey = "account.v1";
	private const string SessionMetaKey = "session_meta.v1";

	// Session loss policy: a refresh is attempted when the BAS access
	// token is within this window of its expiry.
	internal static readonly TimeSpan ProactiveRefreshWindow = TimeSpan.FromDays(3);

	/// <summary>
	/// Refreshed covers both a successful rotation and adopting a session already rotated in
	/// storage; Invalidated means reauthentication is needed; TransportFailure keeps the stored
	/// session for offline use.
	/// </summary>
	private enum SessionRefreshOutcome { Refreshed, Invalidated, TransportFailure }

	/// <summary>
	/// config and storage are fixed at construction; storage also holds the DPoP key that
	/// CreateAsync loads.
	/// </summary>
	private readonly BravelyConfig config;
	private readonly IBravelyStorage storage;
	private readonly HttpClient http;
	/// <summary>
	/// True only when the constructor built its own HttpClient, and DisposeAsync disposes http only
	/// then.
	/// </summary>
	private readonly bool ownsHttp;
	private readonly AuthClient authClient;
	private readonly OAuthClient oauthClient;
	private readonly EntitlementCache entitlementCache;
	private readonly DPoPSigner dpopSigner;
	private readonly ActivationStateMachine stateMachine;
	private readonly IBravelyAccountLogger logger;
	/// <summary>
	/// Serializes sign-in, restore, sign-out and token refresh; SemaphoreSlim is not reentrant, so
	/// a holder must not call anything that waits on it again.
	/// </summary>
	private readonly SemaphoreSlim sessionLock = new(1, 1);

	private State currentState;
	private BravelyAccount? account;
	private IReadOnlyList<Entitlement> entitlements = Array.Empty<Entitlement>();
	private TrialStatus? trial;
	private ActivationState activationState;
	private LibVersionPolicy? libVersionPolicy;
	/// <summary>
	/// In-memory copy of the access token; every token-requiring method treats null as signed out.
	/// </summary>
	private string? cachedBas;
	/// <summary>
	/// Loaded at restore and replaced by PersistSessionAsync only when the server returns a
	/// non-empty refresh token.
	/// </summary>
	private string? cachedRefreshToken;
	/// <summary>
	/// Mirrors whether a session is stored, without a storage read; HasPersistedSessionAsync checks
	/// storage itself.
	/// </summary>
	private bool hasPersistedSession;
	/// <summary>
	/// Starts true so that nothing reads as unresolved before any entitlement read has happened.
	/// </summary>
	private bool lastEntitlementReadResolved = true;
	// Last successful account-entitlements snapshot, reused as a stale fallback when the
	// endpoint throttles a transient/peak blip (408/429/5xx) or the network fails. See
	// GetAccountEntitlementsAsync.
	private AccountEntitlements? lastKnownAccountEntitlements;
	// The last app snapshot read, for the onboarding pass and paid marker of AccessState.
	private EntitlementSnapshot? lastSnapshot;
	/// <summary>
	/// Account id of lastKnownAccountEntitlements, compared with Account so a snapshot from a
	/// different account is never served as stale.
	/// </summary>
	private string? lastKnownAccountId;
	// Logging dedup: a sustained upstream 429/5xx would otherwise emit the same
	// entitlement.account.serving_stale_on_error line on every poll for the whole
	// throttle window. The first occurrence in an outage streak is always logged; repeats
	// are suppressed and the line, with the suppressed count, is re-surfaced every
	// AccountStaleReLogInterval polls. Serving/refusal behaviour is unchanged — only the
	// log volume of a repair the fallback already fully absorbs.
	private bool accountServingStale;
	/// <summary>
	/// Stale responses served since the streak began; reset to 0 on a successful read or
	/// ClearAccountStaleCache.
	/// </summary>
	private int accountStaleSuppressed;
	private const int AccountStaleReLogInterval = 60;

	/// <summary>
	/// Uses default storage for AppSlug, an owned HttpClient and a new DPoPSigner instead of one
	/// loaded from storage.
	/// </summary>
	public BravelyAccountManager(BravelyConfig config)
		: this(config, null, null, null, null)
	{
	}

	public BravelyAccountManager(BravelyConfig config, IBravelyStorage? storage, HttpClient? http)
		: this(config, storage, http, null, null)
	{
	}

	/// <summary>
	/// Builds the default HttpClient behind IdentityThrottleHandler with a 30 second timeout when
	/// none is supplied; every collaborator shares this instance's http, logger, storage and
	/// signer.
	/// </summary>
	public BravelyAccountManager(BravelyConfig config, IBravelyStorage? storage, HttpClient? http, DPoPSigner? dpopSigner, IBravelyAccountLogger? logger = null)
	{
		ArgumentNullException.ThrowIfNull(config);
		this.config = config;
		this.logger = logger ?? NullBravelyAccountLogger.Instance;
		this.storage = storage ?? BravelyStorageFactory.CreateDefault(config.AppSlug);
		if (http == null)
		{
			var handler = new IdentityThrottleHandler(this.logger, null, null)
			{
				InnerHandler = new HttpClientHandler()
			};
			this.http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
			ownsHttp = true;
		}
		else
		{
			this.http = http;
			ownsHttp = false;
		}
		this.dpopSigner = dpopSigner ?? new DPoPSigner();
		// AuthClient calls OnDeprecationPolicy when it receives a library version policy, which
		// updates LibVersionPolicy and raises DeprecationNoticeReceived.
		authClient = new AuthClient(this.http, config, OnDeprecationPolicy, this.dpopSigner, this.logger);
		oauthClient = new OAuthClient(config, null, null, null, this.logger);
		// The cache lives in the same storage, scoped by AppSlug; reads and writes pass
		// dpopSigner.JktThumbprint.
		entitlementCache = new EntitlementCache(this.storage, config.AppSlug, null);
		stateMachine = new ActivationStateMachine();
	}

	/// <summary>
	/// Resolves the signer from the same storage the manager will use before constructing, since a
	/// constructor cannot await the load.
	/// </summary>
	public static async Task<BravelyAccountManager> CreateAsync(BravelyConfig config, IBravelyStorage? storage = null, HttpClient? http = null, CancellationToken ct = default, IBravelyAccountLogger? logger = null)
	{
		ArgumentNullException.ThrowIfNull(config);
		var effectiveStorage = storage ?? BravelyStorageFactory.CreateDefault(config.AppSlug);
		var signer = await DPoPSigner.LoadOrCreateAsync(effectiveStorage, ct).ConfigureAwait(false);
		return new BravelyAccountManager(config, effectiveStorage, http, signer, logger);
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public event EventHandler<LibVersionPolicy>? DeprecationNoticeReceived;

	public event EventHandler<EntitlementsChangedEventArgs>? EntitlementsChanged;

	public ActivationStateMachine StateMachine => stateMachine;

	public BravelyConfig Config => config;

	/// <summary>
	/// Access derived from the last entitlement read: Unknown while signed out or unresolved,
	/// Unentitled for an account without a grant.
	/// </summary>
	public Onboarding.AccessState AccessState
	{
		get
		{
			// One timestamp feeds both the wire projection and the derivation, so expiry checks
			// agree; the result is recomputed on every read from lastSnapshot and current
			// properties.
			var now = DateTimeOffset.UtcNow;
			var wire = lastSnapshot == null ? null : EntitlementWire.Project(lastSnapshot, now);
			return Onboarding.AccessState.Derive(Onboarding.AccessStateInputs.FromEntitlements(
				Entitlements, config.AppSlug, now, Trial, lastSnapshot?.OnboardingPass,
				hasPaidMarker: wire?.HasPaidMarker ?? false,
				sawTrialsMirror: wire?.SawTrialsMirror ?? false,
				resolved: LastEntitlementReadResolved && IsSignedInOrOffline,
				servedFromCache: ActivationState == ActivationState.EntitlementCachedValid,
				cacheAge: null,
				lastResolvedState: null));
		}
	}

	// Store and source names: a purchase comes from a store; trials are "trial" or "trial:<kind>".
	private static readonly HashSet<string> PaidStores = new(StringComparer.OrdinalIgnoreCase)
	{
		"paddle", "stripe", "app_store", "mac_app_store", "play_store", "microsoft_store"
	};

	/// <summary>
	/// Null or any name outside PaidStores is not paid; matching ignores case, so "Stripe" and
	/// "stripe" both count.
	/// </summary>
	internal static bool IsPaidStore(string? platform) => platform != null && PaidStores.Contains(platform);

	/// <summary>
	/// A source is paid if it names a paid store or is "lifetime", ignoring case.
	/// </summary>
	internal static bool IsPaidSourced(string? source) =>
		IsPaidStore(source) || string.Equals(source, "lifetime", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Matches "trial" or anything starting with "trial:", ignoring case; "trialx" does not match.
	/// </summary>
	internal static bool IsTrialSourced(string? source) =>
		source != null && (source.Equals("trial", StringComparison.OrdinalIgnoreCase) || source.StartsWith("trial:", StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// True when an active subscription is only the mirror of a trial: a trial-sourced platform,
	/// or a non-store one ending with the active trial.
	/// </summary>
	internal static bool IsTrialMirror(bool? subscriptionActive, string? platform, DateTimeOffset? expiresAt, TrialStatus? trial) =>
		subscriptionActive == true &&
		(IsTrialSourced(platform) || (!IsPaidStore(platform) && trial is { Active: true } && expiresAt != null && expiresAt == trial.ExpiresAt));

	/// <summary>
	/// Handlers attach straight to the cache's event, so EmitOfflineServed in GetEntitlementsAsync
	/// reaches subscribers of this manager.
	/// </summary>
	public event EventHandler<OfflineEntitlementEventArgs> OfflineEntitlementServed
	{
		add => entitlementCache.OfflineEntitlementServed += value;
		remove => entitlementCache.OfflineEntitlementServed -= value;
	}

	public State CurrentState
	{
		get => currentState;
		private set => SetField(ref currentState, value, nameof(CurrentState));
	}

	public BravelyAccount? Account
	{
		get => account;
		private set => SetField(ref account, value, nameof(Account));
	}

	public IReadOnlyList<Entitlement> Entitlements
	{
		get => entitlements;
		// SetField uses default equality, so assigning a new list instance counts as a change
		// unless its type overrides Equals; only a change raises EntitlementsChanged.
		private set
		{
			if (SetField(ref entitlements, value, nameof(Entitlements)))
			{
				RaiseEntitlementsChanged(value);
			}
		}
	}

	private void RaiseEntitlementsChanged(IReadOnlyList<Entitlement> list)
	{
		// Copying the delegate first means an unsubscribe between the null check and the call
		// cannot null the invocation.
		var handler = EntitlementsChanged;
		if (handler == null)
		{
			return;
		}
		// With AppSlug "notes", hasPro is true if any active entitlement has key "bravely_premium"
		// or "notes_pro"; matching is ordinal and case-sensitive.
		string appPro = config.AppSlug + "_pro";
		bool hasPro = list.Any(e => e.Active &&
			(string.Equals(e.LookupKey, "bravely_premium", StringComparison.Ordinal) ||
			 string.Equals(e.LookupKey, appPro, StringComparison.Ordinal)));
		handler(this, new EntitlementsChangedEventArgs(list, hasPro));
	}

	public TrialStatus? Trial
	{
		get => trial;
		private set => SetField(ref trial, value, nameof(Trial));
	}

	public ActivationState ActivationState
	{
		get => activationState;
		private set => SetField(ref activationState, value, nameof(ActivationState));
	}

	public LibVersionPolicy? LibVersionPolicy
	{
		get => libVersionPolicy;
		private set => SetField(ref libVersionPolicy, value, nameof(LibVersionPolicy));
	}

	public bool LastEntitlementReadResolved
	{
		get => lastEntitlementReadResolved;
		private set => SetField(ref lastEntitlementReadResolved, value, nameof(LastEntitlementReadResolved));
	}

	/// <summary>
	/// Passed to the auth-code exchange in SignInAsync only when not blank.
	/// </summary>
	public string? InstallId { get; set; }

	public async Task<string> EnsureInstallIdAsync(CancellationToken ct = default)
	{
		// Stores the id from BravelyInstallMetrics in InstallId so a later SignInAsync sends it.
		var id = await BravelyInstallMetrics.GetOrCreateInstallIdAsync(storage, ct).ConfigureAwait(false);
		InstallId = id;
		return id;
	}

	public string DpopJktThumbprint => dpopSigner.JktThumbprint;

	public bool HasPersistedSession => hasPersistedSession;

	/// <summary>
	/// Requires a non-null Account as well as the state, so a signed-in state without an account
	/// still reads false.
	/// </summary>
	public bool IsSignedInOrOffline =>
		(currentState == State.SignedIn || currentState == State.SignedInOffline) && account != null;

	public async Task<bool> HasPersistedSessionAsync(CancellationToken ct = default)
	{
		// Reads storage directly rather than hasPersistedSession, so it reflects the stored token
		// before RestoreAsync runs.
		return await storage.GetSecretAsync(BasKey, ct).ConfigureAwait(false) != null;
	}

	/// <summary>
	/// Runs the interactive authorization under sessionLock, exchanges the code for a BAS, persists
	/// it and then resolves entitlements; any exception, including cancellation, leaves
	/// CurrentState and ActivationState at Failed and is rethrown.
	/// </summary>
	public async Task<BravelyAccount> SignInAsync(CancellationToken ct = default, OAuthClient.ProviderHint? provider = null)
	{
		await sessionLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			CurrentState = State.SigningIn;
			ActivationState = ActivationState.PendingUserAction;
			var code = await oauthClient.AuthorizeAsync(ct, provider).ConfigureAwait(false);
			var bas = await authClient.ExchangeAuthCodeAsync(
				code.Code,
				code.CodeVerifier,
				ct,
				code.RedirectUri.ToString(),
				string.IsNullOrWhiteSpace(InstallId) ? null : InstallId).ConfigureAwait(false);
			// Persisting before updating Account means a later failure still leaves the session
			// stored for the next restore.
			await PersistSessionAsync(bas, ct).ConfigureAwait(false);
			var resolved = new BravelyAccount
			{
				BravelyAccountId = bas.BravelyAccountId,
				Email = bas.Email,
				FetchedAt = DateTimeOffset.UtcNow
			};
			Account = resolved;
			// Passing false keeps an empty BAS entitlement list out of the cache, since the live
			// read below decides whether the account really has none.
			await ApplyEntitlementsFromBasAsync(bas, ct, false).ConfigureAwait(false);
			CurrentState = State.SignedIn;

			// If the BAS carried entitlements they count as resolved; otherwise a confirmation
			// read runs, and a non-cancellation failure leaves sign-in successful but unresolved.
			bool readResolved = bas.ActiveEntitlements.Count > 0;
			if (bas.ActiveEntitlements.Count == 0)
			{
				try
				{
					// Called directly instead of GetEntitlementsAsync, whose 401 path would wait
					// on sessionLock that this method already holds.
					await FetchAndApplyEntitlementsAsync(ct, true).ConfigureAwait(false);
					readResolved = true;
				}
				catch (Exception ex) when (ex is not OperationCanceledException)
				{
					readResolved = false;
				}
			}
			LastEntitlementReadResolved = readResolved;
			// With 2 BAS entitlements this is EntitlementFreshValid; with none and a successful
			// read returning none, EntitlementFreshNone; with a failed read,
			// EntitlementUnresolved.
			ActivationState = !readResolved
				? ActivationState.EntitlementUnresolved
				: Entitlements.Count > 0
					? ActivationState.EntitlementFreshValid
					: ActivationState.EntitlementFreshNone;
			return resolved;
		}
		catch
		{
			CurrentState = State.Failed;
			ActivationState = ActivationState.Failed;
			throw;
		}
		finally
		{
			// Released before diagnostics run, so observers see the final Account, which is null
			// if sign-in failed before it was set.
			sessionLock.Release();
			Diagnostics.BravelyDiagnostics.Shared.ObserveAccount(this, Account?.BravelyAccountId);
		}
	}

	public async Task<BravelyAccount?> RestoreAsync(CancellationToken ct = default)
	{
		var result = await RestoreWithResultAsync(ct).ConfigureAwait(false);
		// NoSession, SessionInvalidated and NetworkUnavailableNoAccount all map to null.
		return result.Outcome is RestoreOutcome.SignedIn or RestoreOutcome.SignedInOffline
			? result.Account
			: null;
	}

	/// <summary>
	/// Restores the stored session under sessionLock: an access token already past its stored
	/// expiry is refreshed first, otherwise it is validated with whoami; 401 leads to refresh or
	/// invalidation, and other API or network errors fall back to the stored account.
	/// </summary>
	public async Task<RestoreResult> RestoreWithResultAsync(CancellationToken ct = default)
	{
		await sessionLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			var basBytes = await storage.GetSecretAsync(BasKey, ct).ConfigureAwait(false);
			if (basBytes == null)
			{
				// No stored BAS means signed out; refresh token and meta are not consulted.
				hasPersistedSession = false;
				ActivationState = stateMachine.Next(ActivationState.Idle, ActivationEvent.AppLaunchedNoSession, new ActivationContext(false, false));
				CurrentState = State.SignedOut;
				return RestoreResult.NoSession();
			}

			cachedBas = Encoding.UTF8.GetString(basBytes);
			hasPersistedSession = true;
			cachedRefreshToken = await TryLoadRefreshTokenAsync(ct).ConfigureAwait(false);
			var meta = await TryLoadSessionMetaAsync(ct).ConfigureAwait(false);
			// Moves the state machine from Idle with a session present before any network call, so
			// later BasFound or BasInvalid events start from that state.
			ActivationState = stateMachine.Next(ActivationState.Idle, ActivationEvent.AppLaunched, new ActivationContext(true, false));

			// Only when meta records an expiry that has passed and a refresh token exists; missing
			// or unreadable meta skips straight to whoami.
			if (cachedRefreshToken != null && meta?.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
			{
				switch (await TryRefreshSessionCoreAsync(ct).ConfigureAwait(false))
				{
					case SessionRefreshOutcome.Refreshed:
						return await ResolveSignedInAfterRefreshAsync(ct).ConfigureAwait(false);
					case SessionRefreshOutcome.Invalidated:
						return await ResolveSessionInvalidatedAsync(ct).ConfigureAwait(false);
					default:
						return await ResolveOfflineAsync(ct).ConfigureAwait(false);
				}
			}

			try
			{
				// Account comes from the server here, replacing nothing persisted; on any
				// exception Account keeps its previous value.
				Account = await authClient.WhoamiAsync(cachedBas, ct).ConfigureAwait(false);
				ActivationState = stateMachine.Next(ActivationState, ActivationEvent.BasFound, null);
				CurrentState = State.SignedIn;
				await ResolveEntitlementsForRestoreAsync(ct).ConfigureAwait(false);
				// With 2 days left, 2 days <= ProactiveRefreshWindow of 3 days, so a refresh
				// starts; the discarded task waits on sessionLock and runs after this restore
				// releases it.
				if (cachedRefreshToken != null && meta?.ExpiresAt is { } accessExpiry &&
					accessExpiry - DateTimeOffset.UtcNow <= ProactiveRefreshWindow)
				{
					_ = ProactiveRefreshInBackgroundAsync();
				}
				return RestoreResult.SignedIn(Account);
			}
			catch (BravelyApiException ex) when (ex.StatusCode == 401)
			{
				if (cachedRefreshToken != null)
				{
					switch (await TryRefreshSessionCoreAsync(ct).ConfigureAwait(false))
					{
						case SessionRefreshOutcome.Refreshed:
							return await ResolveSignedInAfterRefreshAsync(ct).ConfigureAwait(false);
						case SessionRefreshOutcome.TransportFailure:
							return await ResolveOfflineAsync(ct).ConfigureAwait(false);
					}
				}
				return await ResolveSessionInvalidatedAsync(ct).ConfigureAwait(false);
			}
			catch (Exception ex) when (IsRetainSessionFailure(ex, ct))
			{
				return await ResolveOfflineAsync(ct).ConfigureAwait(false);
			}
		}
		finally
		{
			// Released in finally so early returns from the switch cases still free the lock.
			sessionLock.Release();
			Diagnostics.BravelyDiagnostics.Shared.ObserveAccount(this, Account?.BravelyAccountId);
		}
	}

	/// <summary>
	/// Account was already set by TryRefreshSessionCoreAsync, either from the new BAS or from the
	/// adopted stored record.
	/// </summary>
	private async Task<RestoreResult> ResolveSignedInAfterRefreshAsync(CancellationToken ct)
	{
		ActivationState = stateMachine.Next(ActivationState, ActivationEvent.BasFound, null);
		CurrentState = State.SignedIn;
		await ResolveEntitlementsForRestoreAsync(ct).ConfigureAwait(false);
		return RestoreResult.SignedIn(Account);
	}

	/// <summary>
	/// Clears tokens and cached entitlements in memory and storage after the server rejected the
	/// session; the stored account record under AccountKey is not removed here, unlike
	/// SignOutAsync.
	/// </summary>
	private async Task<RestoreResult> ResolveSessionInvalidatedAsync(CancellationToken ct)
	{
		cachedBas = null;
		cachedRefreshToken = null;
		hasPersistedSession = false;
		await storage.RemoveSecretAsync(BasKey, ct).ConfigureAwait(false);
		await storage.RemoveSecretAsync(RefreshKey, ct).ConfigureAwait(false);
		await storage.RemoveSecretAsync(SessionMetaKey, ct).ConfigureAwait(false);
		await entitlementCache.InvalidateAsync(ct).ConfigureAwait(false);
		Account = null;
		Entitlements = Array.Empty<Entitlement>();
		Trial = null;
		lastSnapshot = null;
		ClearAccountStaleCache();
		ActivationState = stateMachine.Next(ActivationState, ActivationEvent.BasInvalid, null);
		CurrentState = State.SignedOut;
		return RestoreResult.SessionInvalidated();
	}

	/// <summary>
	/// Offline restore needs the stored account record; without it the user is signed out even
	/// though tokens stay stored and hasPersistedSession stays true.
	/// </summary>
	private async Task<RestoreResult> ResolveOfflineAsync(CancellationToken ct)
	{
		var persisted = await TryLoadPersistedAccountAsync(ct).ConfigureAwait(false);
		if (persisted == null)
		{
			ActivationState = stateMachine.Next(ActivationState, ActivationEvent.EntitlementCheckFailure, null);
			CurrentState = State.SignedOut;
			return RestoreResult.NetworkUnavailableNoAccount();
		}
		Account = persisted;
		// Serves cached entitlements only if they are still fresh; otherwise Entitlements keeps
		// whatever it held.
		await TryServeCachedEntitlementsAsync(ct).ConfigureAwait(false);
		ActivationState = ActivationState.EntitlementCachedValid;
		CurrentState = State.SignedInOffline;
		return RestoreResult.SignedInOffline(Account);
	}

	/// <summary>
	/// Rotates tokens through AuthClient and on success persists the new BAS, rebuilds Account and
	/// writes its entitlements to the cache even when empty; callers must hold sessionLock.
	/// </summary>
	private async Task<SessionRefreshOutcome> TryRefreshSessionCoreAsync(CancellationToken ct)
	{
		// Captured before the call so that, if the server rejects it, storage can be compared
		// against the exact token that was sent.
		var usedToken = cachedRefreshToken;
		try
		{
			var bas = await authClient.RefreshAsync(usedToken, ct).ConfigureAwait(false);
			await PersistSessionAsync(bas, ct).ConfigureAwait(false);
			Account = new BravelyAccount
			{
				BravelyAccountId = bas.BravelyAccountId,
				Email = bas.Email,
				FetchedAt = DateTimeOffset.UtcNow
			};
			await ApplyEntitlementsFromBasAsync(bas, ct, true).ConfigureAwait(false);
			BravelyLog.Event(logger, BravelyLogLevel.Info, "session.refresh_rotated",
				new Dictionary<string, string>(StringComparer.Ordinal) { ["endpoint"] = "/api/app-sessions/refresh" });
			return SessionRefreshOutcome.Refreshed;
		}
		catch (BravelyApiException ex) when (ex.StatusCode == 401 || string.Equals(ex.ServerError, "invalid_grant", StringComparison.Ordinal))
		{
			if (await TryAdoptConcurrentlyRotatedSessionAsync(usedToken, ct).ConfigureAwait(false))
			{
				return SessionRefreshOutcome.Refreshed;
			}
			BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.refresh_invalid_grant", "/api/app-sessions/refresh", ex, "reauth_required");
			return SessionRefreshOutcome.Invalidated;
		}
		catch (Exception ex) when (IsRetainSessionFailure(ex, ct))
		{
			BravelyLog.Handled(logger, BravelyLogLevel.Warning, "session.refresh_transport_failure", "/api/app-sessions/refresh", ex, "retained");
			return SessionRefreshOutcome.TransportFailure;
		}
	}

	/// <summary>
	/// Adopts the stored session only when storage holds a refresh token different from usedToken
	/// plus a BAS and an account record; any missing piece or read failure returns false, leaving
	/// in-memory state untouched.
	/// </summary>
	private async Task<bool> TryAdoptConcurrentlyRotatedSessionAsync(string? usedToken, CancellationToken ct)
	{
		try
		{
			var storedRefresh = await TryLoadRefreshTokenAsync(ct).ConfigureAwait(false);
			if (storedRefresh == null || string.Equals(storedRefresh, usedToken, StringComparison.Ordinal))
			{
				return false;
			}
			var storedBas = await storage.GetSecretAsync(BasKey, ct).ConfigureAwait(false);
			if (storedBas == null)
			{
				return false;
			}
			var persisted = await TryLoadPersistedAccountAsync(ct).ConfigureAwait(false);
			if (persisted == null)
			{
				return false;
			}
			cachedBas = Encoding.UTF8.GetString(storedBas);
			cachedRefreshToken = storedRefresh;
			hasPersistedSession = true;
			Account = persisted;
			BravelyLog.Event(logger, BravelyLogLevel.Info, "session.refresh_race_adopted",
				new Dictionary<string, string>(StringComparer.Ordinal) { ["endpoint"] = "/api/app-sessions/refresh" });
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Fired and forgotten from restore with CancellationToken.None so the caller's token cannot
	/// cancel it; all exceptions are logged here because no caller awaits the task.
	/// </summary>
	private async Task ProactiveRefreshInBackgroundAsync()
	{
		try
		{
			await sessionLock.WaitAsync().ConfigureAwait(false);
			try
			{
				// Rechecked after taking the lock because sign-out or invalidation may have
				// cleared the session while this waited.
				if (cachedRefreshToken == null || cachedBas == null)
				{
					return;
				}
				// An invalid grant is only logged; the session is left in place for the next
				// launch to handle.
				if (await TryRefreshSessionCoreAsync(CancellationToken.None).ConfigureAwait(false) == SessionRefreshOutcome.Invalidated)
				{
					BravelyLog.Event(logger, BravelyLogLevel.Warning, "session.proactive_refresh_invalidated",
						new Dictionary<string, string>(StringComparer.Ordinal)
						{
							["endpoint"] = "/api/app-sessions/refresh",
							["note"] = "deferred_to_next_launch"
						});
				}
			}
			finally
			{
				sessionLock.Release();
			}
		}
		catch (Exception ex)
		{
			BravelyLog.Handled(logger, BravelyLogLevel.Warning, "session.proactive_refresh_failed", "/api/app-sessions/refresh", ex, "background");
		}
	}

	/// <summary>
	/// Any storage or decoding failure reads as no refresh token.
	/// </summary>
	private async Task<string?> TryLoadRefreshTokenAsync(CancellationToken ct)
	{
		try
		{
			var bytes = await storage.GetSecretAsync(RefreshKey, ct).ConfigureAwait(false);
			return bytes == null ? null : Encoding.UTF8.GetString(bytes);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Unreadable or undeserializable meta reads as null, which makes restore skip its expiry
	/// checks.
	/// </summary>
	private async Task<SessionMeta?> TryLoadSessionMetaAsync(CancellationToken ct)
	{
		try
		{
			var bytes = await storage.GetSecretAsync(SessionMetaKey, ct).ConfigureAwait(false);
			if (bytes == null)
			{
				return null;
			}
			return JsonSerializer.Deserialize(bytes, AccountJsonContext.Default.SessionMeta);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// TaskCanceledException counts as a network failure only while ct is not cancelled, covering
	/// HttpClient timeouts without swallowing real cancellation.
	/// </summary>
	private static bool IsTransientNetworkFailure(Exception ex, CancellationToken ct)
	{
		if (ct.IsCancellationRequested)
		{
			return false;
		}
		return ex is HttpRequestException || ex is TaskCanceledException || ex is SocketException;
	}

	/// <summary>
	/// Any BravelyApiException counts as retain-worthy; callers place the 401 handler first so it
	/// never reaches this filter.
	/// </summary>
	private static bool IsRetainSessionFailure(Exception ex, CancellationToken ct)
	{
		if (ct.IsCancellationRequested)
		{
			return false;
		}
		return ex is BravelyApiException || IsTransientNetworkFailure(ex, ct);
	}

	/// <summary>
	/// Returns null on a missing record or any read or JSON failure, which ResolveOfflineAsync
	/// treats as no account.
	/// </summary>
	private async Task<BravelyAccount?> TryLoadPersistedAccountAsync(CancellationToken ct)
	{
		try
		{
			var bytes = await storage.GetSecretAsync(AccountKey, ct).ConfigureAwait(false);
			if (bytes == null)
			{
				return null;
			}
			return JsonSerializer.Deserialize(bytes, AccountJsonContext.Default.BravelyAccount);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Storage is cleared before in-memory state, so if a removal throws, the instance still looks
	/// signed in while some secrets may already be gone.
	/// </summary>
	public async Task SignOutAsync(CancellationToken ct = default)
	{
		await sessionLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await storage.RemoveSecretAsync(BasKey, ct).ConfigureAwait(false);
			await storage.RemoveSecretAsync(RefreshKey, ct).ConfigureAwait(false);
			await storage.RemoveSecretAsync(AccountKey, ct).ConfigureAwait(false);
			await storage.RemoveSecretAsync(SessionMetaKey, ct).ConfigureAwait(false);
			await entitlementCache.InvalidateAsync(ct).ConfigureAwait(false);
			cachedBas = null;
			cachedRefreshToken = null;
			hasPersistedSession = false;
			Account = null;
			Entitlements = Array.Empty<Entitlement>();
			Trial = null;
			lastSnapshot = null;
			ClearAccountStaleCache();
			CurrentState = State.SignedOut;
			// Set directly rather than through stateMachine.Next.
			ActivationState = ActivationState.PendingUserAction;
		}
		finally
		{
			sessionLock.Release();
			Diagnostics.BravelyDiagnostics.Shared.ObserveAccount(this, Account?.BravelyAccountId);
		}
	}

	/// <summary>
	/// Returns the fresh cache unless forceRefresh, otherwise reads live; a 401 triggers one
	/// out-of-band refresh and one retry, and other API or network errors serve the fresh cache or
	/// keep the current list.
	/// </summary>
	public async Task<IReadOnlyList<Entitlement>> GetEntitlementsAsync(bool forceRefresh = false, CancellationToken ct = default, bool confirmation = false)
	{
		if (!forceRefresh)
		{
			var cached = await entitlementCache.GetCachedAsync(dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
			if (cached != null && !EntitlementCache.IsStale(cached.CachedAt, DateTimeOffset.UtcNow, null))
			{
				Entitlements = cached.Entitlements;
				LastEntitlementReadResolved = true;
				return Entitlements;
			}
		}

		// Without a session the current in-memory list is returned unchanged, possibly empty.
		if (cachedBas == null)
		{
			return Entitlements;
		}

		try
		{
			return await FetchAndApplyEntitlementsAsync(ct, confirmation).ConfigureAwait(false);
		}
		catch (BravelyApiException ex) when (ex.StatusCode == 401)
		{
			BravelyLog.Handled(logger, BravelyLogLevel.Info, "entitlement.read_unauthorized", "/api/entitlements", ex, "refresh_retry");
			if (await TryRefreshSessionOutOfBandAsync(ct).ConfigureAwait(false))
			{
				// An exception from this retry is not caught by the sibling clause below, so a
				// second 401 or other failure propagates.
				return await FetchAndApplyEntitlementsAsync(ct, confirmation).ConfigureAwait(false);
			}
			throw;
		}
		catch (Exception ex) when (ex is BravelyApiException || IsTransientNetworkFailure(ex, ct))
		{
			var cached = await entitlementCache.GetCachedAsync(dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
			if (cached != null && !EntitlementCache.IsStale(cached.CachedAt, DateTimeOffset.UtcNow, null))
			{
				Entitlements = cached.Entitlements;
				ActivationState = ActivationState.EntitlementCachedValid;
				LastEntitlementReadResolved = true;
				entitlementCache.EmitOfflineServed(cached);
				return cached.Entitlements;
			}
			BravelyLog.Handled(logger, BravelyLogLevel.Info, "entitlement.read_throttled_no_cache", "/api/entitlements", ex,
				confirmation ? "confirmation;non_downgrading;keep_pending" : "non_downgrading;keep_pending");
			// The list is not cleared, so a throttled read never downgrades access; only the
			// unresolved flag records the miss.
			LastEntitlementReadResolved = false;
			return Entitlements;
		}
	}

	/// <summary>
	/// Every active key becomes one Entitlement sharing the subscription's ExpiresAt and Platform:
	/// keys ["a","b"] with platform "x" give two entries both with Store "x".
	/// </summary>
	private async Task<IReadOnlyList<Entitlement>> FetchAndApplyEntitlementsAsync(CancellationToken ct, bool confirmation = false)
	{
		var snapshot = await authClient.GetEntitlementsAsync(cachedBas, ct, confirmation).ConfigureAwait(false);
		var list = snapshot.ActiveEntitlements
			.Select(k => new Entitlement
			{
				LookupKey = k,
				ExpiresAt = snapshot.Subscription?.ExpiresAt,
				Store = snapshot.Subscription?.Platform
			})
			.ToList();
		// Set before Entitlements so EntitlementsChanged and PropertyChanged handlers that read
		// AccessState see the new snapshot.
		lastSnapshot = snapshot;
		Entitlements = list;
		Trial = snapshot.Trial;
		await entitlementCache.UpdateAsync(list, dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
		LastEntitlementReadResolved = true;
		ActivationState = list.Count > 0 ? ActivationState.EntitlementFreshValid : ActivationState.EntitlementFreshNone;
		if (currentState == State.SignedInOffline)
		{
			CurrentState = State.SignedIn;
		}
		return list;
	}

	/// <summary>
	/// Takes sessionLock, so callers must not already hold it; returns true only for a real
	/// rotation or adoption, and logs any failure.
	/// </summary>
	private async Task<bool> TryRefreshSessionOutOfBandAsync(CancellationToken ct)
	{
		try
		{
			await sessionLock.WaitAsync(ct).ConfigureAwait(false);
			try
			{
				// A null in-memory token is reloaded from storage in case it was written after
				// restore.
				if (cachedRefreshToken == null)
				{
					cachedRefreshToken = await TryLoadRefreshTokenAsync(ct).ConfigureAwait(false);
				}
				if (cachedRefreshToken == null || cachedBas == null)
				{
					return false;
				}
				return await TryRefreshSessionCoreAsync(ct).ConfigureAwait(false) == SessionRefreshOutcome.Refreshed;
			}
			finally
			{
				sessionLock.Release();
			}
		}
		catch (Exception ex)
		{
			BravelyLog.Handled(logger, BravelyLogLevel.Warning, "session.out_of_band_refresh_failed", "/api/app-sessions/refresh", ex, "best_effort");
			return false;
		}
	}

	/// <summary>
	/// Returns the account-wide entitlements, falling back to the last successful result on 408,
	/// 429, 5xx or a network failure; other API errors and cancellation propagate.
	/// </summary>
	public async Task<AccountEntitlements> GetAccountEntitlementsAsync(CancellationToken ct = default, bool confirmation = false)
	{
		if (cachedBas == null)
		{
			throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
		}
		try
		{
			var result = await authClient.GetAccountEntitlementsAsync(cachedBas, ct, confirmation).ConfigureAwait(false);
			// Success records the snapshot for later fallback and ends any stale streak.
			lastKnownAccountEntitlements = result;
			lastKnownAccountId = result.BravelyAccountId;
			accountServingStale = false;
			accountStaleSuppressed = 0;
			return result;
		}
		catch (BravelyApiException ex) when (ex.StatusCode is 408 or 429 or >= 500)
		{
			if (TryServeLastKnownAccount(ex, out var stale))
			{
				return stale!;
			}
			throw;
		}
		catch (Exception ex) when (ex is not BravelyApiException && IsTransientNetworkFailure(ex, ct))
		{
			if (TryServeLastKnownAccount(ex, out var stale))
			{
				return stale!;
			}
			throw;
		}
	}

	/// <summary>
	/// Serves the stale snapshot only when it belongs to the current Account; logs the first serve
	/// of a streak and every 60th after it.
	/// </summary>
	private bool TryServeLastKnownAccount(Exception ex, out AccountEntitlements? stale)
	{
		if (lastKnownAccountEntitlements != null && lastKnownAccountId != null &&
			string.Equals(lastKnownAccountId, Account?.BravelyAccountId, StringComparison.Ordinal))
		{
			// Streak trace: first failure logs with suppressed=0; failures 2 to 60 see counts 1 to
			// 59 and stay silent; the 61st sees 60, 60 % 60 == 0, and logs suppressed=60.
			if (!accountServingStale || accountStaleSuppressed % AccountStaleReLogInterval == 0)
			{
				BravelyLog.Handled(logger, BravelyLogLevel.Info, "entitlement.account.serving_stale_on_error", "/api/account/entitlements", ex,
					$"serving_last_known;suppressed={accountStaleSuppressed}");
			}
			accountServingStale = true;
			accountStaleSuppressed++;
			stale = lastKnownAccountEntitlements;
			return true;
		}
		stale = null;
		return false;
	}

	private void ClearAccountStaleCache()
	{
		lastKnownAccountEntitlements = null;
		lastKnownAccountId = null;
		accountServingStale = false;
		accountStaleSuppressed = 0;
	}

	/// <summary>
	/// Uses the in-memory list when it is non-empty, otherwise a non-forced read that may come from
	/// the cache; "bravely_premium" satisfies any key.
	/// </summary>
	public async Task<bool> HasEntitlementAsync(string lookupKey, CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(lookupKey);
		var list = Entitlements.Count > 0
			? Entitlements
			: await GetEntitlementsAsync(false, ct, false).ConfigureAwait(false);
		return list.Any(e => e.Active &&
			(string.Equals(e.LookupKey, lookupKey, StringComparison.Ordinal) ||
			 string.Equals(e.LookupKey, "bravely_premium", StringComparison.Ordinal)));
	}

	public async Task<string> GetAppDataTokenAsync(CancellationToken ct = default)
	{
		if (cachedBas == null)
		{
			throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
		}
		return await authClient.GetAppDataTokenAsync(cachedBas, ct).ConfigureAwait(false);
	}

	public async Task<TrialGrantResult> StartTrialAsync(string idempotencyKey, string? platform = null, CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(idempotencyKey);
		if (cachedBas == null)
		{
			throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
		}
		// A null platform falls back to config.Platform.
		return await authClient.StartTrialAsync(cachedBas, idempotencyKey, platform ?? config.Platform, ct).ConfigureAwait(false);
	}

	public async Task<TrialExtensionResult> ExtendTrialAsync(string idempotencyKey, CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(idempotencyKey);
		if (cachedBas == null)
		{
			throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
		}
		var result = await authClient.ExtendTrialAsync(cachedBas, idempotencyKey, config.Platform, ct).ConfigureAwait(false);
		// A granted extension is the account's trial from now on, so the access state reads it at once.
		if (result.Extended) Trial = result.Trial;
		return result;
	}

	/// <summary>The current session's bearer token; null when signed out.</summary>
	internal string? SessionToken => cachedBas;

	public async Task<ClaimConsumeResult> ConsumeClaimAsync(string claimToken, CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(claimToken);
		if (cachedBas == null)
		{
			throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
		}
		return await authClient.ConsumeClaimAsync(cachedBas, claimToken, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// The session check runs before the plan null check; ActivationState becomes
	/// PostCheckoutActivation only after the checkout session is created.
	/// </summary>
	public async Task<string> OpenCheckoutAsync(PaddlePlan plan, CancellationToken ct = default)
	{
		if (cachedBas == null)
		{
			throw new InvalidOperationException("Not signed in. Call SignInAsync first.");
		}
		ArgumentNullException.ThrowIfNull(plan);
		var session = await authClient.CreateCheckoutSessionAsync(cachedBas, plan, ct).ConfigureAwait(false);
		ActivationState = ActivationState.PostCheckoutActivation;
		return session.CheckoutUrl;
	}

	public async Task<string> GetSubscriptionPortalUrlAsync(CancellationToken ct = default)
	{
		if (cachedBas == null)
		{
			throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
		}
		return (await authClient.CreateSubscriptionPortalSessionAsync(cachedBas, ct).ConfigureAwait(false)).Url;
	}

	public Task<bool> WaitForActivationAsync(string appProLookupKey, CancellationToken ct = default) =>
		WaitForActivationAsync(appProLookupKey, ActivationRequirement.Entitlement, ct);

	/// <summary>
	/// With Ownership, the key alone is not enough: the snapshot must also carry a paid marker
	/// (a store subscription, override, bundle or paid-sourced key), so a trial grant keeps waiting.
	/// </summary>
	public async Task<bool> WaitForActivationAsync(string appProLookupKey, ActivationRequirement requirement, CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(appProLookupKey);
		if (cachedBas == null)
		{
			throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
		}
		// The state machine's budget for PostCheckoutActivation is used when present; the inline
		// budget is the fallback.
		var budget = stateMachine.GetRetryBudget(ActivationState.PostCheckoutActivation)
			?? new RetryBudget(30, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(8), 1.5);
		ActivationState = ActivationState.PostCheckoutActivation;

		for (int attempt = 0; attempt < budget.MaxRetries; attempt++)
		{
			ct.ThrowIfCancellationRequested();
			// Only BravelyApiException is absorbed per attempt; network exceptions and
			// cancellation end the wait by throwing, leaving ActivationState at
			// PostCheckoutActivation.
			try
			{
				var snapshot = await authClient.GetEntitlementsAsync(cachedBas, ct, true).ConfigureAwait(false);
				if ((snapshot.ActiveEntitlements.Contains(appProLookupKey, StringComparer.Ordinal) ||
					snapshot.ActiveEntitlements.Contains("bravely_premium", StringComparer.Ordinal)) &&
					(requirement != ActivationRequirement.Ownership || EntitlementWire.Project(snapshot, DateTimeOffset.UtcNow).HasPaidMarker))
				{
					var list = snapshot.ActiveEntitlements
						.Select(k => new Entitlement
						{
							LookupKey = k,
							ExpiresAt = snapshot.Subscription?.ExpiresAt,
							Store = snapshot.Subscription?.Platform
						})
						.ToList();
					lastSnapshot = snapshot;
					Entitlements = list;
					Trial = snapshot.Trial;
					await entitlementCache.UpdateAsync(list, dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
					ActivationState = ActivationState.EntitlementFreshValid;
					if (currentState == State.SignedInOffline)
					{
						CurrentState = State.SignedIn;
					}
					return true;
				}
			}
			catch (BravelyApiException ex)
			{
				BravelyLog.Handled(logger, BravelyLogLevel.Debug, "checkout.poll_attempt_failed", "/api/entitlements", ex, "transient_retry");
			}
			// The delay also follows the final attempt, so exhausting the budget includes one last
			// backoff before Failed.
			await Task.Delay(budget.BackoffFor(attempt), ct).ConfigureAwait(false);
		}

		// Entitlements are left untouched when polling runs out.
		ActivationState = ActivationState.Failed;
		return false;
	}

	/// <summary>
	/// Uses the Entitlement requirement, so a trial grant of the key ends the wait.
	/// </summary>
	public Task<bool> PollPostCheckoutAsync(string expectedLookupKey, CancellationToken ct = default)
	{
		return WaitForActivationAsync(expectedLookupKey, ct);
	}

	/// <summary>
	/// Updates cachedBas first, then writes BAS, refresh token, meta and account to storage in that
	/// order; a failing write leaves the later ones unwritten.
	/// </summary>
	private async Task PersistSessionAsync(BasResponse bas, CancellationToken ct)
	{
		var token = bas.Token;
		cachedBas = token;
		hasPersistedSession = true;
		await storage.SetSecretAsync(BasKey, Encoding.UTF8.GetBytes(token), ct).ConfigureAwait(false);

		// A response without a refresh token keeps the previous one both in memory and in storage.
		if (!string.IsNullOrEmpty(bas.RefreshToken))
		{
			cachedRefreshToken = bas.RefreshToken;
			await storage.SetSecretAsync(RefreshKey, Encoding.UTF8.GetBytes(bas.RefreshToken), ct).ConfigureAwait(false);
		}

		var meta = new SessionMeta
		{
			ExpiresAt = bas.ExpiresAt == default ? null : bas.ExpiresAt,
			AbsoluteExpiresAt = bas.AbsoluteExpiresAt
		};
		var metaBytes = JsonSerializer.SerializeToUtf8Bytes(meta, AccountJsonContext.Default.SessionMeta);
		await storage.SetSecretAsync(SessionMetaKey, metaBytes, ct).ConfigureAwait(false);

		var accountBytes = JsonSerializer.SerializeToUtf8Bytes(
			new BravelyAccount
			{
				BravelyAccountId = bas.BravelyAccountId,
				Email = bas.Email,
				FetchedAt = DateTimeOffset.UtcNow
			},
			AccountJsonContext.Default.BravelyAccount);
		await storage.SetSecretAsync(AccountKey, accountBytes, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Entitlements are always replaced in memory; an empty list reaches the cache only when
	/// treatEmptyAsAuthoritative is true, as after a refresh.
	/// </summary>
	private async Task ApplyEntitlementsFromBasAsync(BasResponse bas, CancellationToken ct, bool treatEmptyAsAuthoritative = true)
	{
		Entitlements = bas.ActiveEntitlements;
		if (bas.ActiveEntitlements.Count > 0 || treatEmptyAsAuthoritative)
		{
			await entitlementCache.UpdateAsync(bas.ActiveEntitlements, dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Cache read failures are logged and leave Entitlements and ActivationState as they were.
	/// </summary>
	private async Task TryServeCachedEntitlementsAsync(CancellationToken ct)
	{
		try
		{
			var cached = await entitlementCache.GetCachedAsync(dpopSigner.JktThumbprint, ct).ConfigureAwait(false);
			if (cached != null && !EntitlementCache.IsStale(cached.CachedAt, DateTimeOffset.UtcNow, null))
			{
				Entitlements = cached.Entitlements;
				ActivationState = ActivationState.EntitlementCachedValid;
			}
		}
		catch (Exception ex)
		{
			BravelyLog.Handled(logger, BravelyLogLevel.Warning, "entitlement.cache_read_failed", "entitlement-cache", ex, "best_effort");
		}
	}

	/// <summary>
	/// After a refresh Entitlements may already hold BAS entitlements, so a non-empty list skips
	/// the blocking read and refreshes in the background instead.
	/// </summary>
	private async Task ResolveEntitlementsForRestoreAsync(CancellationToken ct)
	{
		await TryServeCachedEntitlementsAsync(ct).ConfigureAwait(false);
		if (Entitlements.Count > 0)
		{
			_ = RefreshEntitlementsInBackgroundAsync();
			return;
		}
		if (cachedBas == null)
		{
			return;
		}
		try
		{
			// Called directly rather than via GetEntitlementsAsync because restore holds
			// sessionLock; a failure is logged and restore continues.
			await FetchAndApplyEntitlementsAsync(ct, true).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			BravelyLog.Handled(logger, BravelyLogLevel.Warning, "entitlement.restore_refresh_failed", "/api/entitlements", ex, "restore_blocking");
		}
	}

	private async Task RefreshEntitlementsInBackgroundAsync()
	{
		try
		{
			// Forces a live read without holding sessionLock, so its 401 path can take the lock
			// for an out-of-band refresh.
			await GetEntitlementsAsync(true, default, false).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			BravelyLog.Handled(logger, BravelyLogLevel.Warning, "entitlement.background_refresh_failed", "/api/entitlements", ex, "background");
		}
	}

	private void OnDeprecationPolicy(LibVersionPolicy policy)
	{
		LibVersionPolicy = policy;
		DeprecationNoticeReceived?.Invoke(this, policy);
	}

	/// <summary>
	/// Returns whether the value changed; propertyName defaults to the calling member but every
	/// caller here passes nameof explicitly.
	/// </summary>
	private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return false;
		}
		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		return true;
	}

	/// <summary>
	/// http is disposed only when this instance created it; the signer and sessionLock are always
	/// disposed.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (ownsHttp)
		{
			http.Dispose();
		}
		dpopSigner.Dispose();
		sessionLock.Dispose();
		await Task.CompletedTask.ConfigureAwait(false);
	}
}
