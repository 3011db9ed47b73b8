/*
 * Exposes one shared paywall provider instance through the static Current property.
 */
namespace TerminalTags;

internal static class PaywallProviderRegistry
{
    public static IPaywallProvider Current => RevenueCatPaywallProvider.Instance;
}
