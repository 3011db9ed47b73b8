using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

/// <summary>
/// Reads the <c>active_entitlement_details</c> array through
/// <see cref="ActiveEntitlementDetailListConverter.FromElement"/>. An element that cannot be decoded is
/// skipped rather than failing the whole list.
/// </summary>
internal sealed class ActiveEntitlementDetailListConverter : JsonConverter<IReadOnlyList<ActiveEntitlementDetail>>
{
    /// <inheritdoc />
    public override IReadOnlyList<ActiveEntitlementDetail>? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        // ParseValue consumes the whole array value, so the reader stays positioned correctly even
        // when entries are skipped.
        return FromElement(document.RootElement);
    }

    internal static IReadOnlyList<ActiveEntitlementDetail>? FromElement(JsonElement root)
    {
        // A non-array value, including JSON null, yields null rather than an empty list. Callers
        // can therefore tell "absent or malformed" apart from "no active entitlements".
        if (root.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<ActiveEntitlementDetail> details = new();
        foreach (JsonElement entry in root.EnumerateArray())
        {
            if (TryParseEntry(entry, out ActiveEntitlementDetail detail))
            {
                details.Add(detail);
            }
        }

        return details;
    }

    // One element: `lookup_key` is required, so a non-object or an element with a missing, non-string or
    // empty key is skipped. The other fields fall back to null when absent or of the wrong type.
    private static bool TryParseEntry(JsonElement entry, out ActiveEntitlementDetail detail)
    {
        // Assigned only to satisfy the out parameter. Callers must ignore it whenever the method
        // returns false.
        detail = null!;
        if (entry.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!entry.TryGetProperty("lookup_key", out JsonElement lookupKeyElement) ||
            lookupKeyElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        string? lookupKey = lookupKeyElement.GetString();
        // An empty lookup key is treated like a missing one, so no detail ever carries an empty
        // key.
        if (string.IsNullOrEmpty(lookupKey))
        {
            return false;
        }

        // An explicit null or a parseable date makes the expiry known; an absent or unparseable
        // `expires_at` leaves ExpiresAtKnown false.
        bool expiresAtKnown = false;
        System.DateTimeOffset? expiresAt = null;
        if (entry.TryGetProperty("expires_at", out JsonElement expiresAtElement))
        {
            if (expiresAtElement.ValueKind == JsonValueKind.Null)
            {
                // An explicit null means the expiry is known to be none, for example a
                // non-expiring entitlement. This differs from an absent field, which leaves
                // ExpiresAtKnown false.
                expiresAtKnown = true;
            }
            else if (expiresAtElement.ValueKind == JsonValueKind.String &&
                     expiresAtElement.TryGetDateTimeOffset(out System.DateTimeOffset parsed))
            {
                expiresAtKnown = true;
                expiresAt = parsed;
            }
        }

        // Only true JSON booleans count. "true" as a string or 1 gives null, rather than being
        // coerced.
        bool? willRenew = entry.TryGetProperty("will_renew", out JsonElement willRenewElement) &&
                          willRenewElement.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? willRenewElement.GetBoolean()
            : null;

        string? productId = entry.TryGetProperty("product_id", out JsonElement productIdElement) &&
                            productIdElement.ValueKind == JsonValueKind.String
            ? productIdElement.GetString()
            : null;

        string? store = entry.TryGetProperty("store", out JsonElement storeElement) &&
                        storeElement.ValueKind == JsonValueKind.String
            ? storeElement.GetString()
            : null;

        detail = new ActiveEntitlementDetail
        {
            LookupKey = lookupKey,
            ExpiresAt = expiresAt,
            ExpiresAtKnown = expiresAtKnown,
            WillRenew = willRenew,
            ProductId = productId,
            Store = store,
        };
        return true;
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, IReadOnlyList<ActiveEntitlementDetail>? value, JsonSerializerOptions options)
    {
        // Writing is unsupported. Serializing an object that carries this list through this
        // converter throws.
        throw new System.NotSupportedException(
            "ActiveEntitlementDetail is read-only wire data and is never serialized.");
    }
}
