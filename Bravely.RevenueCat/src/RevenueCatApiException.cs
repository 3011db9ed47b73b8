namespace Bravely.RevenueCat;

/// <summary>The buckets a thrown RC error maps to. Drives retry vs re-sign-in vs surface-to-user.</summary>
public enum RevenueCatApiErrorKind
{
    /// <summary>appUserId not known to RC.</summary>
    SubscriberNotFound,
    /// <summary>HTTP 429 or transient 5xx — backoff and retry.</summary>
    RateLimited,
    /// <summary>Network/transport, 0, or any uncaught non-success.</summary>
    Http
}

/// <summary>Typed exception thrown from <see cref="RevenueCatClient"/>.</summary>
public sealed class RevenueCatApiException : Exception
{
    /// <summary>HTTP status, or 0 when the failure was transport-level.</summary>
    public int StatusCode { get; }
    /// <summary>
    /// Callers branch on Kind rather than StatusCode, because a transport failure (StatusCode 0)
    /// and an unmapped HTTP status both land in Http.
    /// </summary>
    public RevenueCatApiErrorKind Kind { get; }
    /// <summary>Request id when present — quote it to RC support.</summary>
    public string? RequestId { get; }

    /// <summary>
    /// The two short overloads always set Kind to Http and leave RequestId null. Use the full
    /// constructor to report SubscriberNotFound or RateLimited.
    /// </summary>
    public RevenueCatApiException(int statusCode, string message)
        : this(statusCode, RevenueCatApiErrorKind.Http, message, null, null) { }

    public RevenueCatApiException(int statusCode, string message, Exception inner)
        : this(statusCode, RevenueCatApiErrorKind.Http, message, null, inner) { }

    public RevenueCatApiException(
        int statusCode,
        RevenueCatApiErrorKind kind,
        string message,
        string? requestId = null,
        Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
        Kind = kind;
        RequestId = requestId;
    }
}
