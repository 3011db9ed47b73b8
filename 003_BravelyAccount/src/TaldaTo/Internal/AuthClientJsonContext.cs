namespace BravelyAccount.Internal;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(ExchangeRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(CheckoutRequest))]
[JsonSerializable(typeof(SubscriptionPortalRequest))]
[JsonSerializable(typeof(AppDataTokenRequest))]
[JsonSerializable(typeof(AppDataTokenResponse))]
[JsonSerializable(typeof(CreateCodeRequest))]
[JsonSerializable(typeof(CreateCodeResponse))]
[JsonSerializable(typeof(StartTrialRequest))]
[JsonSerializable(typeof(TrialGrantWire))]
[JsonSerializable(typeof(ClaimConsumeRequest))]
[JsonSerializable(typeof(ClaimConsumeWire))]
[JsonSerializable(typeof(ErrorBody))]
[JsonSerializable(typeof(BasResponse))]
[JsonSerializable(typeof(BravelyAccount))]
[JsonSerializable(typeof(EntitlementSnapshot))]
[JsonSerializable(typeof(AccountEntitlements))]
[JsonSerializable(typeof(AppEntitlement))]
[JsonSerializable(typeof(CheckoutSessionResponse))]
[JsonSerializable(typeof(SubscriptionPortalResponse))]
[JsonSerializable(typeof(Entitlement))]
[JsonSerializable(typeof(InstallTokenListWire))]
[JsonSerializable(typeof(RevokeInstallTokenRequest))]
[JsonSerializable(typeof(RevokeInstallTokenResponse))]
internal sealed partial class AuthClientJsonContext : JsonSerializerContext;
