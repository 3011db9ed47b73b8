namespace BravelyAccount.Internal;

/// <summary>Why a request is made; sent as the X-Bravely-Request-Class header (see IdentityRequestClassExtensions).</summary>
internal enum IdentityRequestClass { Steady, Confirmation, ActivationPoll, AuthRecovery, Telemetry }
