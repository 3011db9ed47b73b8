/*
 * Models the result of claiming an offer as an outcome, plus the entitlement, the active
 * entitlement list, an error code and the HTTP status a caller may need. Results are built only
 * through the static factories, which fill the fields each outcome uses and supply default error
 * codes.
 */
using System.Net;

namespace BravelyAccount.Offer;

public enum OfferClaimOutcome {

    Granted,
    AlreadyOwned,
    NotSelfClaimable,
    InvalidOffer,
    Unauthenticated,
    Unavailable,
}
public sealed record OfferClaimResult {

    private OfferClaimOutcome _outcome;
    private string? _entitlement;
    private IReadOnlyList<string> _activeEntitlements = Array.Empty<string>();
    private string? _error;
    private int? _statusCode;
    private OfferClaimResult() { }
    public OfferClaimOutcome Outcome { get => _outcome; private init => _outcome = value; }
    public string? Entitlement { get => _entitlement; private init => _entitlement = value; }
    public IReadOnlyList<string> ActiveEntitlements { get => _activeEntitlements; private init => _activeEntitlements = value; }
    public string? Error { get => _error; private init => _error = value; }
    public int? StatusCode { get => _statusCode; private init => _statusCode = value; }
    /// <summary>
    /// Already owning the entitlement counts as success, so callers can treat AlreadyOwned like
    /// Granted.
    /// </summary>
    public bool Succeeded => Outcome is OfferClaimOutcome.Granted or OfferClaimOutcome.AlreadyOwned;
    public static OfferClaimResult Granted(string entitlement, IReadOnlyList<string> activeEntitlements)
        => new() {
            Outcome = OfferClaimOutcome.Granted,
            Entitlement = entitlement,
            ActiveEntitlements = Keys(activeEntitlements, entitlement),
        };
    public static OfferClaimResult AlreadyOwned(string entitlement, IReadOnlyList<string> activeEntitlements)
        => new() {
            Outcome = OfferClaimOutcome.AlreadyOwned,
            Entitlement = entitlement,
            ActiveEntitlements = Keys(activeEntitlements, entitlement),
        };
    /// <summary>
    /// A null error falls back to a fixed code and the status is 403 Forbidden; InvalidOffer does
    /// the same with 400 Bad Request.
    /// </summary>
    public static OfferClaimResult NotSelfClaimable(string? error)
        => new() {
            Outcome = OfferClaimOutcome.NotSelfClaimable,
            Error = error ?? "offer_not_self_claimable",
            StatusCode = (int)HttpStatusCode.Forbidden,
        };
    public static OfferClaimResult InvalidOffer(string? error)
        => new() {
            Outcome = OfferClaimOutcome.InvalidOffer,
            Error = error ?? "invalid_offer",
            StatusCode = (int)HttpStatusCode.BadRequest,
        };
    /// <summary>
    /// Unlike the other failures, no status code is set unless one is given, and Unavailable also
    /// keeps a null error as null.
    /// </summary>
    public static OfferClaimResult Unauthenticated(string? error = null, int? statusCode = null)
        => new() {
            Outcome = OfferClaimOutcome.Unauthenticated,
            Error = error ?? "no_session",
            StatusCode = statusCode,
        };
    public static OfferClaimResult Unavailable(string? error, int? statusCode = null)
        => new() {
            Outcome = OfferClaimOutcome.Unavailable,
            Error = error,
            StatusCode = statusCode,
        };
    /// <summary>
    /// A null or empty list becomes a one-item list holding the claimed entitlement, so a success
    /// result never reports zero active entitlements.
    /// </summary>
    private static IReadOnlyList<string> Keys(IReadOnlyList<string>? keys, string entitlement)
        => keys is { Count: > 0 } ? keys : new[] { entitlement };
}
