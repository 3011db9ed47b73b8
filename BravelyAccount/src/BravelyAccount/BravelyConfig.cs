/*
 * Immutable settings for reaching the account service: authority and identity endpoints, app and
 * client identity, versions, redirect URI and preferred auth scheme, which defaults to
 * MsalNoBroker.
 */
using System;

namespace BravelyAccount;

public sealed record BravelyConfig(
    Uri AuthorityUrl,
    Uri IdentityUrl,
    string AppSlug,
    string ClientId,
    string ClientVersion,
    string LibVersion,
    Uri RedirectUri,
    AuthScheme PreferredScheme = AuthScheme.MsalNoBroker)
{
    public string Platform { get; init; } = "windows";
    public bool RevenueCatFallbackEnabled { get; init; } = true;

    public static BravelyConfig Production(string appSlug, string clientVersion, string libVersion) => new(
        AuthorityUrl: new Uri("https://auth.vendor-cloud.example"),
        IdentityUrl: new Uri("https://identity.vendor-cloud.example"),
        AppSlug: appSlug,
        ClientId: appSlug,
        ClientVersion: clientVersion,
        LibVersion: libVersion,
        RedirectUri: new Uri("http://127.0.0.1:0/"));
}
