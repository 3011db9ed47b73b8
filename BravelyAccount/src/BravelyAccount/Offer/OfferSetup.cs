/*
 * Turns a JSON offer document into an immutable OfferSetup record. Both public Decode overloads
 * parse into a JsonDocument, pass its root to the private Decode and turn a JsonException into
 * null. The private Decode checks schema, app and platform, then builds the record through the
 * nested helper W. W's readers treat a missing key or a value of the wrong JSON kind as absent;
 * product references, server prices, cards and bonus app lists each have their own rules for
 * dropping a bad part. TtlSeconds is clamped in its init accessor, so object initializers outside
 * Decode are clamped too.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BravelyAccount.Offer;

/// <summary>
/// Shared, data-driven offer document: eligibility, products, screen copy,
/// experiment metadata. Unknown keys are ignored silently; malformed values of known keys
/// degrade to absent or to their defaults.
/// </summary>
public sealed record OfferSetup
{
    /// <summary>
    /// The private Decode returns null for any schema number other than this one.
    /// </summary>
    public const int SupportedSchema = 1;
    /// <summary>
    /// Six hours, which already lies inside the clamp range, so the field default below is valid
    /// without going through ClampTtl.
    /// </summary>
    public const int DefaultTtlSeconds = 21600;

    /// <summary>
    /// Backing field for TtlSeconds; it keeps the unclamped default only when TtlSeconds is never
    /// set.
    /// </summary>
    private readonly int ttlSeconds = DefaultTtlSeconds;

    public int Schema { get; init; } = SupportedSchema;
    public required string App { get; init; }
    public required string Platform { get; init; }
    /// <summary>
    /// Decode fills this from "setup" or, when that is absent, derives it from app and platform.
    /// </summary>
    public required string Setup { get; init; }
    public OfferSetupExperiment? Experiment { get; init; }
    public string? Lane { get; init; }
    /// <summary>Clamped to [60 s, 24 h].</summary>
    public int TtlSeconds { get => ttlSeconds;
        // Every assigned value passes through ClampTtl; for example 30 becomes 60, 100000 becomes
        // 86400, and 3600 stays as it is.
        init => ttlSeconds = ClampTtl(value); }
    public OfferNoCardTrial NoCardTrial { get; init; } = OfferNoCardTrial.Builtin;
    public IReadOnlyDictionary<string, OfferProductRef> Products { get; init; } =
        new Dictionary<string, OfferProductRef>();
    public OfferSetupScreens Screens { get; init; } = new();

    /// <summary>
    /// Math.Max raises the value to at least 60 and Math.Min then caps it at 86400; a negative
    /// input such as -5 ends up at 60.
    /// </summary>
    internal static int ClampTtl(int seconds) => Math.Min(Math.Max(seconds, 60), 86400);

    /// <summary>Decode a setup document; null when absent/unrecognizable/other schema.</summary>
    public static OfferSetup? Decode(string? json)
    {
        // Null and the empty string return null before parsing; malformed JSON makes Parse throw
        // JsonException, which the catch turns into null.
        if (string.IsNullOrEmpty(json)) return null;
        // The record holds only strings, numbers and records read out of the document, so the
        // document can be disposed once Decode returns.
        try { using var d = JsonDocument.Parse(json); return Decode(d.RootElement); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Same result as the string overload, for UTF-8 bytes; any JsonException raised while reading
    /// becomes null.
    /// </summary>
    public static OfferSetup? Decode(ReadOnlySpan<byte> utf8)
    {
        try
        {
            var reader = new Utf8JsonReader(utf8);
            using var d = JsonDocument.ParseValue(ref reader);
            return Decode(d.RootElement);
        }
        catch (JsonException) { return null; }
    }

    private static OfferSetup? Decode(JsonElement root)
    {
        // A root that is an array, string or any other non-object kind is unrecognizable.
        if (root.ValueKind != JsonValueKind.Object) return null;
        // schema must be a JSON number that fits in an int and equals SupportedSchema; a string
        // such as "1" fails the kind check.
        if (!root.TryGetProperty("schema", out var schemaEl) ||
            schemaEl.ValueKind != JsonValueKind.Number ||
            !schemaEl.TryGetInt32(out var schema) ||
            schema != SupportedSchema) return null;

        var app = W.Str(root, "app");
        var platform = W.Str(root, "platform");
        // Both keys are mandatory; a missing, non-string or empty value rejects the whole
        // document.
        if (string.IsNullOrEmpty(app) || string.IsNullOrEmpty(platform)) return null;

        // When no_card_trial is missing or not an object, trial stays null and every trial field
        // below takes its default.
        var trial = W.Obj(root, "no_card_trial");

        // Local function capturing trial: it accepts 1 to 168 hours and otherwise returns 24. For
        // example 48 stays 48, while 0, 200, a string or a missing key all give 24.
        int Hours(string key)
        {
            var h = trial is { } t ? W.Int(t, key) : null;
            return h is >= 1 and <= 168 ? h.Value : 24;
        }

        // Keys are matched case-sensitively. If the JSON repeats a key, the later valid entry
        // overwrites the earlier one through the indexer.
        var products = new Dictionary<string, OfferProductRef>(StringComparer.Ordinal);
        if (W.Obj(root, "products") is { } prods)
        {
            foreach (var prop in prods.EnumerateObject())
            {
                var p = W.ProductRef(prop.Value);
                // A reference is kept only when ProductRef parsed it and it reports IsConsistent;
                // otherwise it is skipped and the other products still load.
                if (p is { } ok && ok.IsConsistent) products[prop.Name] = ok;
            }
        }

        // The experiment stays null unless both id and arm are non-empty strings.
        OfferSetupExperiment? exp = null;
        if (W.Obj(root, "experiment") is { } e)
        {
            var id = W.Str(e, "id");
            var arm = W.Str(e, "arm");
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(arm)) exp = new OfferSetupExperiment(id, arm);
        }

        // Assigning TtlSeconds goes through the clamping init accessor. For a setup fallback
        // example, app "a" with platform "p" gives "a.p:0". The trial defaults to available when
        // the flag is missing or not a boolean.
        return new OfferSetup
        {
            Schema = schema,
            App = app,
            Platform = platform,
            Setup = W.Str(root, "setup") ?? $"{app}.{platform}:0",
            Experiment = exp,
            Lane = W.Str(root, "lane"),
            TtlSeconds = W.Int(root, "ttl_seconds") ?? DefaultTtlSeconds,
            NoCardTrial = new OfferNoCardTrial(
                trial is { } t ? W.Bool(t, "available") ?? true : true, Hours("hours"), Hours("extension_hours")),
            Products = products,
            Screens = W.Obj(root, "screens") is { } s ? W.Screens(s) : new OfferSetupScreens()
        };
    }

    /// <summary>
    /// Reading helpers shared by Decode and its nested parsers.
    /// </summary>
    private static class W
    {
        // ---- typed reads: unknown-is-absent, wrong type = absent ----

        public static JsonElement? Obj(JsonElement o, string key) =>
            o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

        /// <summary>
        /// A JSON null, a number or a missing key all read as null.
        /// </summary>
        public static string? Str(JsonElement o, string key) =>
            o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        public static bool? Bool(JsonElement o, string key) =>
            o.TryGetProperty(key, out var v) && (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                ? v.GetBoolean() : null;

        /// <summary>
        /// A number with a fraction or outside the int range reads as null rather than being
        /// rounded or truncated.
        /// </summary>
        public static int? Int(JsonElement o, string key) =>
            o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
                ? i : null;

        public static double? Double(JsonElement o, string key) =>
            o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)
                ? d : null;

        /// <summary>
        /// All-or-nothing: a single non-string element makes the whole list null. An empty JSON
        /// array gives an empty list, which differs from null for a missing key.
        /// </summary>
        public static IReadOnlyList<string>? StrArray(JsonElement o, string key)
        {
            if (!o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            var list = new List<string>();
            foreach (var e in v.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.String) return null;
                list.Add(e.GetString()!);
            }
            return list;
        }

        // A bad element drops only itself from an otherwise valid array.
        public static IReadOnlyList<T>? LossyArray<T>(JsonElement o, string key, Func<JsonElement, T?> read)
            where T : class
        {
            // Unlike StrArray, elements that read rejects are skipped one by one. An empty or
            // fully rejected array still yields an empty list, not null.
            if (!o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            var list = new List<T>();
            foreach (var e in v.EnumerateArray()) if (read(e) is { } x) list.Add(x);
            return list;
        }

        // ---- Product references: a reference missing store_id/type/plan/grants is dropped whole,
        // an unrecognized value inside a valid reference degrades alone, and a price object the
        // parser cannot validate is dropped rather than guessed.
        public static OfferProductRef? ProductRef(JsonElement e)
        {
            // Returns null when the reference as a whole cannot be used; the caller then leaves it
            // out of Products.
            if (e.ValueKind != JsonValueKind.Object) return null;
            var storeId = Str(e, "store_id");
            // Unrecognized or missing strings map to null here, and the null is checked together
            // with the other three required fields below.
            OfferProductKind? type = Str(e, "type") switch
            {
                "subscription" => OfferProductKind.Subscription,
                "one_time" => OfferProductKind.OneTime,
                _ => null
            };
            OfferProductPlan? plan = Str(e, "plan") switch
            {
                "monthly" => OfferProductPlan.Monthly,
                "annual" => OfferProductPlan.Annual,
                "lifetime" => OfferProductPlan.Lifetime,
                "onetime" => OfferProductPlan.OneTime,
                _ => null
            };
            OfferProductGrant? grants = Str(e, "grants") switch
            {
                "app_pro" => OfferProductGrant.AppPro,
                "premium" => OfferProductGrant.Premium,
                _ => null
            };
            // Any of the four required fields missing or unrecognized drops the reference.
            if (storeId is null || type is null || plan is null || grants is null) return null;
            // base_plan and offer may be missing or JSON null; any other non-string kind, such as
            // a number, rejects the whole reference.
            if (!NullableString(e, "base_plan", out var basePlan) ||
                !NullableString(e, "offer", out var offer)) return null;
            // Intro and Price are optional: an unrecognized intro string becomes null, and an
            // invalid price object becomes a null Price, while the reference itself is kept.
            return new OfferProductRef
            {
                StoreId = storeId, Type = type.Value, Plan = plan.Value, Grants = grants.Value,
                BasePlan = basePlan, Offer = offer,
                Intro = Str(e, "intro") switch
                {
                    "free" => OfferProductIntro.Free,
                    "paid" => OfferProductIntro.Paid,
                    "none" => OfferProductIntro.None,
                    _ => null
                },
                Price = W.Obj(e, "price") is { } p ? ServerPrice(p) : null
            };
        }

        /// <summary>
        /// All-or-nothing: any invalid part returns null for the whole price instead of a partial
        /// one.
        /// </summary>
        internal static OfferServerPrice? ServerPrice(JsonElement p)
        {
            // amount must be a string in the shape accepted by Amount; a JSON number is rejected.
            if (Amount(p) is not { } amount) return null;
            var currency = Str(p, "currency");
            // Three ASCII letters in any case; the value is upper-cased on return, so "usd"
            // becomes "USD".
            if (currency is null || !CurrencyCode.IsMatch(currency)) return null;
            OfferBillingPeriod? period;
            // A missing period or a JSON null means no billing period; any other non-string kind
            // rejects the price. An unrecognized string first maps to null here.
            if (!p.TryGetProperty("period", out var periodElement) || periodElement.ValueKind == JsonValueKind.Null) period = null;
            else if (periodElement.ValueKind != JsonValueKind.String) return null;
            else period = periodElement.GetString() switch { "P1M" => OfferBillingPeriod.Month,
                "P1Y" => OfferBillingPeriod.Year, _ => null };
            // Separates an unrecognized period string from an absent one: "P1W" rejects the price,
            // while a missing period keeps it with a null period.
            if (period is null && p.TryGetProperty("period", out periodElement) && periodElement.ValueKind != JsonValueKind.Null) return null;
            OfferServerIntro? intro = null;
            // A missing or JSON null intro leaves intro null; any other kind that is not an object
            // rejects the price.
            if (p.TryGetProperty("intro", out var introElement) && introElement.ValueKind != JsonValueKind.Null)
            {
                if (introElement.ValueKind != JsonValueKind.Object) return null;
                var kind = Str(introElement, "kind") switch { "free" => OfferIntroKind.Free, "paid" => OfferIntroKind.Paid, _ => (OfferIntroKind?)null };
                // The kind must agree with the amount: free needs an amount equal to zero, paid
                // needs a non-zero one. So free with "0.00" passes, while paid with "0" or free
                // with "1.99" rejects the price.
                if (kind is null || Amount(introElement) is not { } introAmount ||
                    IsoPeriod(Str(introElement, "period")) is not { } introPeriod ||
                    ((kind == OfferIntroKind.Free) != (introAmount == 0))) return null;
                // An intro is only accepted on a price with a recurring period.
                if (period is null) return null;
                intro = new OfferServerIntro(kind.Value, introAmount, introPeriod.Unit, introPeriod.Count);
            }
            return new OfferServerPrice(amount, currency.ToUpperInvariant(), period, intro);
        }

        /// <summary>
        /// Returns null unless the value is a string of 1 to 7 digits with an optional 1- or
        /// 2-digit fraction. "9.99" passes; "9.999", ".5", "-1" and "12345678" fail.
        /// </summary>
        private static decimal? Amount(JsonElement o)
        {
            var wire = Str(o, "amount");
            if (wire is null || !DecimalAmount.IsMatch(wire) || !decimal.TryParse(wire, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var amount)) return null;
            return amount;
        }

        /// <summary>
        /// The regex limits the count to 1 to 999 with no leading zero, so int.Parse cannot
        /// overflow. "P7D" gives (Day, 7); "P0D" and "P1000D" give null.
        /// </summary>
        private static (OfferIntroUnit Unit, int Count)? IsoPeriod(string? value)
        {
            if (value is null || IsoDuration.Match(value) is not { Success: true } match) return null;
            var n = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // The regex allows only D, W, M or Y, so the default arm can only be Y.
            return (match.Groups[2].Value switch { "D" => OfferIntroUnit.Day, "W" => OfferIntroUnit.Week,
                "M" => OfferIntroUnit.Month, _ => OfferIntroUnit.Year }, n);
        }

        private static readonly Regex DecimalAmount = new(@"^\d{1,7}(\.\d{1,2})?$", RegexOptions.CultureInvariant);
        private static readonly Regex CurrencyCode = new("^[A-Za-z]{3}$", RegexOptions.CultureInvariant);
        private static readonly Regex IsoDuration = new(@"^P([1-9][0-9]{0,2})([DWMY])$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns false only when the key holds a non-string, non-null value; a missing key or
        /// JSON null gives true with a null value.
        /// </summary>
        private static bool NullableString(JsonElement o, string key, out string? value)
        {
            value = null;
            if (!o.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null) return true;
            if (v.ValueKind != JsonValueKind.String) return false;
            value = v.GetString();
            return true;
        }

        /// <summary>
        /// Each section is null when its key is missing or not an object, and fields inside a
        /// section are read independently.
        /// </summary>
        public static OfferSetupScreens Screens(JsonElement s)
        {
            // Door and card arrays are lossy per element, while Expiry.Order uses StrArray, so one
            // bad entry there nulls the whole list. LayoutMode is read from the nested layout.mode
            // key.
            return new OfferSetupScreens
            {
                Common = W.Obj(s, "common") is { } c ? new OfferSetupCommon
                {
                    TrialName = W.Str(c, "trial_name"),
                    Labels = W.Obj(c, "labels") is { } l ? new OfferSetupLabels
                    {
                        Back = W.Str(l, "back"), Close = W.Str(l, "close"),
                        SignedInAs = W.Str(l, "signed_in_as"),
                        UseAnotherAccount = W.Str(l, "use_another_account"),
                        SyncPurchases = W.Str(l, "sync_purchases"),
                        Terms = W.Str(l, "terms"), Privacy = W.Str(l, "privacy"),
                        SignOut = W.Str(l, "sign_out"), Quit = W.Str(l, "quit"),
                        Diagnostic = W.Str(l, "diagnostic"),
                        DiagnosticSending = W.Str(l, "diagnostic_sending")
                    } : null
                } : null,
                Chooser = W.Obj(s, "chooser") is { } ch ? new OfferSetupChooser
                {
                    Skip = W.Bool(ch, "skip"), Body = W.Str(ch, "body"),
                    Doors = W.LossyArray(ch, "doors", Door)
                } : null,
                Offers = W.Obj(s, "offers") is { } o ? new OfferSetupOffers
                {
                    Headline = W.Str(o, "headline"), Subhead = W.Str(o, "subhead"),
                    Cards = W.LossyArray(o, "cards", Card),
                    Doors = W.LossyArray(o, "doors", OffersDoor),
                    LayoutMode = W.Obj(o, "layout") is { } lay ? W.Str(lay, "mode") : null,
                    Footnote = W.Str(o, "footnote")
                } : null,
                Expiry = W.Obj(s, "expiry") is { } x ? new OfferSetupExpiry
                {
                    Headline = W.Str(x, "headline"), Sub = W.Str(x, "sub"),
                    SeeOffers = W.Str(x, "see_offers"), Extend = W.Str(x, "extend"),
                    ExtendTag = W.Str(x, "extend_tag"), Order = W.StrArray(x, "order")
                } : null,
                Final = W.Obj(s, "final") is { } f ? new OfferSetupFinal
                {
                    Headline = W.Str(f, "headline"),
                    Cards = W.LossyArray(f, "cards", Card)
                } : null,
                Nudge = W.Obj(s, "nudge") is { } n ? new OfferSetupNudge
                {
                    Headline = W.Str(n, "headline"), Body = W.Str(n, "body"),
                    KeepTrying = W.Str(n, "keep_trying"),
                    Cards = W.LossyArray(n, "cards", Card),
                    MinHoursIn = W.Double(n, "min_hours_in"),
                    MinGapHours = W.Double(n, "min_gap_hours")
                } : null,
                Chip = W.Obj(s, "chip") is { } ch2 ? new OfferSetupChip
                {
                    SeeOffers = W.Str(ch2, "see_offers")
                } : null,
            };
        }

        /// <summary>
        /// A door needs a kind string; without one, LossyArray drops the element.
        /// </summary>
        private static OfferSetupDoor? Door(JsonElement e) =>
            e.ValueKind == JsonValueKind.Object && Str(e, "kind") is { } k
                ? new OfferSetupDoor(k) { Title = Str(e, "title"), Tag = Str(e, "tag"),
                    Emphasis = Str(e, "emphasis") }
                : null;

        /// <summary>
        /// Same rule as Door: kind is required, and the element carries a position instead of an
        /// emphasis.
        /// </summary>
        private static OfferSetupOffersDoor? OffersDoor(JsonElement e) =>
            e.ValueKind == JsonValueKind.Object && Str(e, "kind") is { } k
                ? new OfferSetupOffersDoor(k) { Title = Str(e, "title"), Tag = Str(e, "tag"),
                    Position = Str(e, "position") }
                : null;

        /// <summary>
        /// id, product and slot are required, and a card missing any of them is dropped by
        /// LossyArray. Bullets, BulletsTrial and Sections are all-or-nothing through StrArray.
        /// </summary>
        private static OfferSetupCard? Card(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            var id = Str(e, "id");
            var product = Str(e, "product");
            var slot = Str(e, "slot");
            if (id is null || product is null || slot is null) return null;
            return new OfferSetupCard(id, product, slot)
            {
                Tagline = Str(e, "tagline"),
                Bullets = StrArray(e, "bullets"),
                BulletsTrial = StrArray(e, "bullets_trial"),
                Cta = Str(e, "cta"),
                CtaTrial = Str(e, "cta_trial"),
                Badge = Str(e, "badge"),
                BadgeTrial = Str(e, "badge_trial"),
                Highlighted = Bool(e, "highlighted"),
                Price = W.Obj(e, "price") is { } p ? Price(p) : null,
                PriceEmphasis = Str(e, "price_emphasis"),
                BonusHeadline = Str(e, "bonus_headline"),
                Bonus = W.Obj(e, "bonus") is { } b ? Bonus(b) : null,
                Nudge = Str(e, "nudge"),
                Title = Str(e, "title"),
                Descriptor = Str(e, "descriptor"),
                Sections = StrArray(e, "sections"),
                Compact = Bool(e, "compact")
            };
        }

        /// <summary>
        /// An object under the key yields a line even when both unit and sub are missing, so both
        /// halves can be null.
        /// </summary>
        private static OfferSetupPriceLine? Line(JsonElement o, string key) =>
            W.Obj(o, key) is { } l ? new OfferSetupPriceLine(Str(l, "unit"), Str(l, "sub")) : null;

        /// <summary>
        /// Each price line is optional and read independently; absent keys give null lines.
        /// </summary>
        private static OfferSetupPrice Price(JsonElement p) => new()
        {
            Free = Line(p, "free"),
            FreeBilled = Line(p, "free_billed"),
            Paid = Line(p, "paid"),
            PaidBilled = Line(p, "paid_billed"),
            Billed = Line(p, "billed"),
            Once = Line(p, "once"),
            WithheldStore = Str(p, "withheld_store"),
            WithheldHistory = Str(p, "withheld_history")
        };

        /// <summary>
        /// The apps list is all-or-nothing: the first element that is not an object or has no slug
        /// string sets apps back to null and stops the loop, unlike LossyArray. An empty array
        /// gives an empty list.
        /// </summary>
        private static OfferSetupBonus Bonus(JsonElement b)
        {
            List<OfferSetupBonusApp>? apps = null;
            if (b.TryGetProperty("apps", out var a) && a.ValueKind == JsonValueKind.Array)
            {
                apps = new List<OfferSetupBonusApp>();
                foreach (var e in a.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object || Str(e, "slug") is not { } slug)
                    {
                        apps = null;
                        break;
                    }
                    apps.Add(new OfferSetupBonusApp(slug, Str(e, "detail")));
                }
            }
            // ValueAmount accepts only integral JSON numbers that fit in an int; the other fields
            // are plain optional strings.
            return new OfferSetupBonus
            {
                Show = Str(b, "show"),
                Style = Str(b, "style"),
                Tag = Str(b, "tag"),
                Emphasis = Str(b, "emphasis"),
                Apps = apps,
                More = Str(b, "more"),
                Value = Str(b, "value"),
                ValueAmount = Int(b, "value_amount"),
                Footer = Str(b, "footer")
            };
        }
    }
}
