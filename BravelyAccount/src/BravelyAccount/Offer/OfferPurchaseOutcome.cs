using System;
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount.Offer;

/// <summary>
/// The result of one <see cref="OfferPurchaseRunner.RunAsync"/> attempt.
/// </summary>
public abstract record OfferPurchaseOutcome
{
    /// <summary>
    /// The private constructor means only the three nested records can derive, so a switch over
    /// Purchased, Pending and Failed covers every outcome.
    /// </summary>
    private OfferPurchaseOutcome() { }

    /// <summary>The store confirmed a purchase and the server granted its entitlement.</summary>
    /// <param name="StoreId">The chosen row's store id (e.g. <c>premium_annual_paid1m</c>).</param>
    public sealed record Purchased(string StoreId) : OfferPurchaseOutcome;

    /// <summary>
    /// The checkout has been opened and no purchase was detected (the user cancelled, the
    /// confirmation has not arrived yet, or the wait for it failed).
    /// Not an error: call <see cref="OfferPurchaseRunner.RunAsync"/> again when the
    /// screen re-appears or the window regains focus.
    /// </summary>
    public sealed record Pending : OfferPurchaseOutcome;

    /// <summary>The attempt could not even begin — see <see cref="OfferPurchaseFailure"/>.</summary>
    /// <param name="Reason">Why the attempt could not begin.</param>
    public sealed record Failed(OfferPurchaseFailure Reason) : OfferPurchaseOutcome;
}

/// <summary>
/// Carries out one cart purchase end to end: the server-managed checkout, the browser
/// hand-off, and the wait for the store to confirm the grant.
/// </summary>
/// <remarks>
/// <see cref="BravelyAccountManager.OpenCheckoutAsync"/> creates the checkout and the runner
/// then waits for the app's <c>_pro</c> grant to come up.
/// </remarks>
public sealed class OfferPurchaseRunner
{
    /// <summary>
    /// Each step is held as a delegate so the internal constructor can swap in test doubles; the
    /// public constructor binds them to the manager.
    /// </summary>
    private readonly Func<PaddlePlan, CancellationToken, Task<string>> createCheckout;
    private readonly Func<Uri, CancellationToken, Task> openBrowser;
    private readonly Func<CancellationToken, Task<bool>> waitForOwnership;
    private readonly Onboarding.BravelyJourney? journey;

    /// <summary>Creates a runner for <paramref name="manager"/>'s account and journey.</summary>
    /// <param name="manager">The account this runner sends checkouts through and waits on.</param>
    /// <param name="openBrowser">
    /// Opens the checkout URL; <see langword="null"/> (the default) opens it in the default
    /// browser via <see cref="OAuthClient.DefaultOpenBrowser"/>.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="manager"/> is <see langword="null"/>.</exception>
    public OfferPurchaseRunner(
        BravelyAccountManager manager,
        Func<Uri, CancellationToken, Task>? openBrowser = null)
    {
        ArgumentNullException.ThrowIfNull(manager);
        // The wait targets the app's "_pro" grant built from the slug, so every card, including
        // premium ones, is confirmed through this one grant.
        var app = manager.Config.AppSlug + "_pro";
        createCheckout = (plan, ct) => manager.OpenCheckoutAsync(plan, ct);
        this.openBrowser = openBrowser ?? OAuthClient.DefaultOpenBrowser;
        waitForOwnership = ct => manager.WaitForActivationAsync(app, ActivationRequirement.Ownership, ct);
        // Copied once at construction; a journey the manager gets later is not seen by this
        // runner.
        journey = manager.Journey;
    }

    /// <summary>Creates a runner over explicit checkout, browser and wait-for helpers (tests).</summary>
    internal OfferPurchaseRunner(
        Func<PaddlePlan, CancellationToken, Task<string>> createCheckout,
        Func<Uri, CancellationToken, Task> openBrowser,
        Func<CancellationToken, Task<bool>> waitForOwnership,
        Onboarding.BravelyJourney? journey)
    {
        this.createCheckout = createCheckout;
        this.openBrowser = openBrowser;
        this.waitForOwnership = waitForOwnership;
        this.journey = journey;
    }

    /// <summary>Raised once the checkout page has been opened in the browser (so the UI can disable itself).</summary>
    public event EventHandler<ResolvedOfferCard>? CheckoutOpened;

    /// <summary>
    /// Creates the checkout for <paramref name="card"/>'s product, opens it, and waits for
    /// the grant to land.
    /// </summary>
    /// <param name="card">The resolved card the user picked.</param>
    /// <param name="ct">Cancels the attempt; cancelled while waiting for confirmation, the outcome is pending.</param>
    /// <returns>The outcome; see <see cref="OfferPurchaseOutcome"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="card"/> is <see langword="null"/>.</exception>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="ct"/> was cancelled while the checkout was being created or opened.
    /// </exception>
    public async Task<OfferPurchaseOutcome> RunAsync(ResolvedOfferCard card, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(card);
        var props = card.JourneyProperties;
        // Emitted before any network call, so every attempt logs a start even if it fails or is
        // cancelled right away.
        journey?.Emit("checkout_started", props);
        string url;
        try
        {
            // The card's store id is sent as the plan name, so it must be one the server knows;
            // unknown ids come back as the catalogue errors caught below.
            var plan = new PaddlePlan { Plan = card.Product.StoreId };
            url = await createCheckout(plan, ct).ConfigureAwait(false);
            // A malformed URL from the server throws here and is reported as a store error, not as
            // not-available.
            await openBrowser(new Uri(url), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            journey?.Emit("checkout_failed", With(props, "cancelled"));
            throw;
        }
        catch (BravelyApiException ex) when (ex.ServerError is "checkout_unavailable" or "plan_unavailable"
            or "price_unavailable" or "price_superseded" or "intro_unavailable")
        {
            return Fail(props, OfferPurchaseFailure.NotAvailable);
        }
        catch (Exception)
        {
            return Fail(props, OfferPurchaseFailure.StoreError);
        }

        // Raised only after the browser opened, and before the long wait, so the UI can lock
        // itself while confirmation is pending.
        CheckoutOpened?.Invoke(this, card);
        bool purchased;
        try
        {
            purchased = await waitForOwnership(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            purchased = false;
        }
        catch (Exception)
        {
            // The user may still have bought, so this is reported as pending rather than
            // as a failure; a retry can pick the purchase up.
            purchased = false;
        }
        // Cancel, failure and a plain false all end here, so analytics logs them as "pending" and
        // never as a failure.
        if (!purchased)
        {
            journey?.Emit("checkout_failed", With(props, "pending"));
            return new OfferPurchaseOutcome.Pending();
        }
        journey?.Emit("purchase_completed", props);
        return new OfferPurchaseOutcome.Purchased(card.Product.StoreId);
    }

    /// <summary>
    /// Keeps the analytics reason token in step with the returned failure; any reason other than
    /// NotAvailable is logged as "store_error".
    /// </summary>
    private OfferPurchaseOutcome Fail(System.Collections.Generic.IReadOnlyDictionary<string, object?> props,
        OfferPurchaseFailure reason)
    {
        journey?.Emit("checkout_failed",
            With(props, reason == OfferPurchaseFailure.NotAvailable ? "not_available" : "store_error"));
        return new OfferPurchaseOutcome.Failed(reason);
    }

    /// <summary>
    /// Copies the properties instead of changing the card's shared dictionary; an existing "reason"
    /// key is overwritten.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyDictionary<string, object?> With(
        System.Collections.Generic.IReadOnlyDictionary<string, object?> props, string reason) =>
        new System.Collections.Generic.Dictionary<string, object?>(props, StringComparer.Ordinal)
        {
            ["reason"] = reason,
        };
}
