/*
 * Declares a record of four strings, compared by value rather than by reference.
 */
namespace BravelyAccount.Offer;

internal sealed record OfferTrialClaim(string Setup, string Experiment, string Arm, string Platform);
