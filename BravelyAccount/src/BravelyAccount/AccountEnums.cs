namespace BravelyAccount;

/// <summary>Sign-in transport. MSAL refuses a plain-http authority, so a local server needs Loopback.</summary>
public enum AuthScheme { MsalNoBroker, Loopback, WebView2 }

public enum RestoreOutcome { NoSession, SignedIn, SignedInOffline, SessionInvalidated, NetworkUnavailableNoAccount }

public enum BravelyTrialKind { None, NoCard24h }

public enum ActivationPollOutcome { Answered, Throttled, Unavailable }

/// <summary>Ownership asks for a paid grant; Entitlement accepts any active key, trial included.</summary>
public enum ActivationRequirement { Entitlement, Ownership }

public enum ActivationState
{
    Idle,
    PendingUserAction,
    RestoringSession,
    CheckingEntitlement,
    EntitlementFreshValid,
    EntitlementFreshNone,
    EntitlementCachedValid,
    EntitlementUnresolved,
    PostCheckoutActivation,
    Failed
}

public enum ActivationEvent { AppLaunched, AppLaunchedNoSession, BasFound, BasInvalid, EntitlementCheckFailure }
