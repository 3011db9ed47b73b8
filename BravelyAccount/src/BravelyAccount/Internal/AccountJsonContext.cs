using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

/// <summary>What the manager keeps in storage.</summary>
[JsonSerializable(typeof(SessionMeta))]
[JsonSerializable(typeof(BravelyAccount))]
[JsonSerializable(typeof(CachedEntitlements))]
internal sealed partial class AccountJsonContext : JsonSerializerContext;
