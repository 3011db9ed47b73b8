/*
 * Defines entitlement data and the event payload that carries a list of entitlements with a
 * premium flag; Entitlement reads snake_case JSON fields, and ExpiresAt stays null when the field
 * is absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BravelyAccount;

public sealed class EntitlementsChangedEventArgs : EventArgs
{
    public IReadOnlyList<Entitlement> Entitlements { get; }
    public bool IsPremiumActive { get; }

    public EntitlementsChangedEventArgs(IReadOnlyList<Entitlement> entitlements, bool isPremiumActive)
    {
        Entitlements = entitlements;
        IsPremiumActive = isPremiumActive;
    }
}

public sealed record Entitlement
{
    [JsonPropertyName("lookup_key")]
    public required string LookupKey { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("will_renew")]
    public bool WillRenew { get; init; }

    [JsonPropertyName("product_id")]
    public string? ProductId { get; init; }

    [JsonPropertyName("store")]
    public string? Store { get; init; }

    /// <summary>
    /// Not read from JSON, so every deserialized entitlement is Active true unless code sets it
    /// otherwise.
    /// </summary>
    [JsonIgnore]
    public bool Active { get; init; } = true;

    /// <summary>
    /// Alias of Store: reading returns Store and init writes Store; it is ignored in JSON so the
    /// value is serialized only once, under store.
    /// </summary>
    [JsonIgnore]
    public string? Source { get => Store; init => Store = value; }
}
