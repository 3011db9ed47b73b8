using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BravelyAccount.Offer;

// Copy policy for every offer surface (screen, card, blocking page). The {token} vocabulary is closed
// per surface, text may not be blank or exceed its limit, em dashes and money amounts are rejected,
// banned phrases are rejected, and an optional claim matcher rejects free-trial wording.
public static class OfferTextPolicy
{
    /// <summary>
    /// Strict matcher. The bare "trial" alternative rejects any mention of a trial, so denials must
    /// be stripped before this runs, or the text must avoid the word entirely.
    /// </summary>
    public const string TrialClaim =
        @"free trial|start free|try (it )?free|free for \d|\$0|0[.,]00|no charge|trial|\d+\s*(day|week|month)s?\s+free|free\s+(for\s+)?(a|one|\d+)\s+(day|week|month)|pay nothing|nothing today|free today";

    /// <summary>
    /// CTA variant. It adds bare \bfree\b and \bnothing\b, so a button reading "Get it free" or
    /// "Pay nothing" fails even without the word trial.
    /// </summary>
    public const string TrialClaimCta =
        @"free trial|start free|try (it )?free|free for \d|\$0|0[.,]00|no charge|trial|\d+\s*(day|week|month)s?\s+free|free\s+(for\s+)?(a|one|\d+)\s+(day|week|month)|pay nothing|nothing today|free today|\bfree\b|\bnothing\b";

    public const string TrialClaimPhrases =
        @"free trial|start free|try (it )?free|free for \d|\$0|0[.,]00|no charge";

    /// <summary>
    /// Paid-intro matcher. It lacks the bare "trial" alternative, so "intro trial at {intro_price}"
    /// can pass while any standalone "free" or "nothing" still fails.
    /// </summary>
    public const string TrialClaimPaidIntro =
        @"free trial|start free|try (it )?free|free for \d|\$0|0[.,]00|no charge|\bfree\b|\bnothing\b";

    /// <summary>
    /// A money amount: a currency symbol before or after a digit, a two-decimal number, a currency code
    /// beside a number, or a currency word.
    /// </summary>
    public const string CurrencyAmountV2 =
        @"[$€£¥₹₩₽₺₫₦₱฿₪₴₸₼₾¢]\s?\d|" +
        @"\d\s?[$€£¥₹₩₽₺₫₦₱฿₪₴₸₼₾¢]|" +
        @"\b\d+[.,]\d{2}\b|" +
        @"\b\d+(?:[.,]\d+)?\s?(?:usd|eur|gbp|cad|aud|nzd|jpy|cny|hkd|sgd|inr|krw|brl|mxn|chf|sek|nok|dkk|pln|czk|huf|zar|ils|aed|sar|rub|uah|php|thb|idr|myr|vnd)\b|" +
        @"\b(?:usd|eur|gbp|cad|aud|nzd|jpy|cny|hkd|sgd|inr|krw|brl|mxn|chf|sek|nok|dkk|pln|czk|huf|zar|ils|aed|sar|rub|uah|php|thb|idr|myr|vnd)\s?\d|" +
        @"\b(?:dollars?|cents?|euros?|bucks?|penny|pennies|quid|yen|rupees?|pesos?)\b";

    /// <summary>
    /// Matches a denial such as "no free trial", "no 7-day trial" or "no {intro_length} trial". The
    /// optional length group allows one length between "no" and "trial", so "no 7 day free trial"
    /// is removed whole.
    /// </summary>
    public const string NegatedTrialSource =
        @"\bno\s+(?:(?:\d+[- ]?(?:day|week|month|year)s?|\{intro_length_adj\}|\{intro_length\})\s+)?(?:free\s+)?trial\b";

    /// <summary>
    /// Both the straight and curly apostrophe spellings of isn't are listed, because generated text
    /// may use either. Only the whole words no, not, cannot and ineligible count.
    /// </summary>
    public const string NegationSource = @"\b(?:no|not|cannot|ineligible)\b|\bisn't|\bisn’t|\bcan't";

    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private static Regex Compile(string pattern) => new(pattern, Options);

    /// <summary>Matches text against an already built regex.</summary>
    internal static bool Matches(Regex regex, string text) => regex.IsMatch(text);

    /// <summary>Banned phrases present in text.</summary>
    public static IReadOnlyList<string> BannedPhrases(string text) =>
        BannedRegexes.Where(b => b.Regex.IsMatch(text)).Select(b => b.Phrase).ToList();

    /// <summary>Braced tokens present in text, e.g. "{intro_price}" → "intro_price".</summary>
    public static IReadOnlyList<string> Tokens(string text) =>
        TokenPattern.Matches(text).Select(m => m.Groups[1].Value).ToList();

    /// <summary>A render must carry visible words, whatever the invisible runes around them.</summary>
    public static bool IsBlank(string text)
    {
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune) || rune.Value is 0x200B or 0x200C or 0x200D or 0x2060 or 0xFEFF)
            {
                continue;
            }

            return false;
        }

        return true;
    }

    /// <summary>Removes every phrase that DENIES a trial, so the positive-claim guard sees only real claims.</summary>
    public static string WithoutNegatedTrials(string text) =>
        Whitespace.Replace(NegatedTrial.Replace(text, " "), " ");

    // The shared verdict: visible, within the limit, only allowed tokens, no em dash, no money amount,
    // no banned phrase, and no match on the optional claim matcher.
    internal static bool IsAllowed(string text, int limit, IReadOnlySet<string> tokens, Regex claim) =>
        !IsBlank(text) &&
        text.Length <= limit &&
        Tokens(text).All(tokens.Contains) &&
        !EmDash.IsMatch(text) &&
        !Currency.IsMatch(text) &&
        BannedPhrases(text).Count == 0 &&
        (claim is null || !claim.IsMatch(text));

    private static IReadOnlySet<string> Set(params string[] values) =>
        new HashSet<string>(values, StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> ScreenTokens = Set("app", "trial_hours", "extension_hours");
    public static readonly IReadOnlySet<string> CardTokens = Set("app", "savings_pct", "other_apps");
    public static readonly IReadOnlySet<string> PageTokens = Set("app", "other_apps");
    public static readonly IReadOnlySet<string> PriceTokens =
        Set("price", "per", "intro_price", "intro_term", "intro_length", "intro_length_adj");
    public static readonly IReadOnlySet<string> WithheldTokens =
        Set("price", "per", "intro_price", "intro_term", "intro_length", "intro_length_adj", "store");
    public static readonly IReadOnlySet<string> LabelTokens = Set("email");
    public static readonly IReadOnlySet<string> BonusMoreTokens = Set("more_count");
    public static readonly IReadOnlySet<string> BonusValueTokens = Set("bonus_value");
    // A billed price with its cadence; a one-time price carries the amount alone.
    public static readonly IReadOnlySet<string> BilledTokens = Set("price", "per");
    public static readonly IReadOnlySet<string> OnceTokens = Set("price");
    // The tokens that name an introductory period's length.
    public static readonly IReadOnlySet<string> LengthTokens = Set("intro_term", "intro_length", "intro_length_adj");
    internal static readonly IReadOnlySet<string> NoTokens = Set();

    /// <summary>
    /// Surface words banned from generated copy. An entry flagged as a regex is used as written; every
    /// other entry is matched literally. Matching is case-insensitive.
    /// </summary>
    public static readonly IReadOnlyList<(string Phrase, bool Regex)> RouterBanned = new (string, bool)[]
    {
        ("Welcome back. Restoring your Pro features", false),
        ("Restoring your Pro features", false),
        ("Taking longer than usual", false),
        ("Free tier active", false),
        ("government ID", false),
        ("government-issued ID", false),
        ("bravely_premium", false),
        ("privaterelay.appleid.com", false),
        ("Restore Purchases", false),
        ("Restore Purchase", false),
        ("Restore Pro Access", false),
        ("\\bRestore Pro\\b", true),
        ("Refresh Pro Access", false),
        ("Refresh Pro Status", false),
        ("\\bRefresh Pro\\b", true),
        ("Check Pro Status", false),
        ("Check Pro Access", false),
        ("Restore App Store Purchase", false),
        ("Check store purchases", false),
        ("\\bCheck Pro\\b", true),
        ("Sync Pro from this account", false),
        ("\\bSync Pro\\b", true),
        ("I already have Pro — sign in", false),
        ("I already have Pro — sync purchases", false),
        ("Restore access", false),
        ("Continue without an account", false),
        ("Continue as guest", false),
        ("Continue with Free", false),
        ("How did you hear", false),
        ("RevenueCat", false),
        ("Paddle", false),
        ("Stripe", false),
        ("Cloudflare", false),
        ("Firebase", false),
        ("Velopack", false),
        ("Sparkle", false),
        ("Resend", false),
        ("magic-link only", false),
        ("magic link only", false),
        ("no password forms in the shell", false),
        ("never a password form", false),
        ("password authentication is removed", false),
        ("passwordless only", false),
        ("we don't support password", false),
        ("Email me a sign-in link", false),
        ("shows the picker twice", false),
        ("two pickers", false),
    };

    /// <summary>
    /// Vocabulary banned from offer copy specifically. Each entry is a pattern matched case-insensitively
    /// from a word boundary (\b).
    /// </summary>
    public static readonly IReadOnlyList<string> OfferBannedSources = new[]
    {
        // Infrastructure and vendor names.
        "RevenueCat", "Paddle", "Stripe", "Cloudflare", "Firebase", "Velopack", "Sparkle",
        "Resend", "Groq", "OpenAI", "bravely_premium",

        // Restore-purchase wording.
        "restore purchase", "restore pro", "check pro status",

        // Guarantee and refund wording.
        "money-back", "money back", "guarantee", "refund",

        // Bundle wording.
        "IHYAGMMMB", "9 other", "all 9 apps", "bundle", "buy 9",

        // Free paths and deferral.
        "continue free", "continue with free", "continue as guest", "free tier", "maybe later", "skip for now",

        // Manufactured scarcity and urgency.
        @"only \d+ left", "ends in", "hurry",
    };

    /// <summary>
    /// RouterBanned entries are escaped unless flagged as regex, so "privaterelay.appleid.com"
    /// matches its dots literally. OfferBanned entries are raw patterns prefixed with \b, so "only
    /// \d+ left" stays a regex. Only a leading boundary is added, so "refund" also matches
    /// "refunds".
    /// </summary>
    internal static readonly IReadOnlyList<(string Phrase, Regex Regex)> BannedRegexes =
        RouterBanned.Select(e => (e.Phrase, Compile(e.Regex ? e.Phrase : Regex.Escape(e.Phrase))))
            .Concat(OfferBannedSources.Select(s => (s, Compile(@"\b" + s))))
            .ToList();

    private static readonly Regex EmDash = Compile("—");
    private static readonly Regex Currency = Compile(CurrencyAmountV2);
    internal static readonly Regex StrictClaim = Compile(TrialClaim);
    internal static readonly Regex CtaClaim = Compile(TrialClaimCta);
    internal static readonly Regex PhrasesClaim = Compile(TrialClaimPhrases);
    internal static readonly Regex PaidIntroClaim = Compile(TrialClaimPaidIntro);
    internal static readonly Regex NegatedTrial = Compile(NegatedTrialSource);
    internal static readonly Regex Negation = Compile(NegationSource);
    internal static readonly Regex PremiumWord = Compile(@"premium");
    internal static readonly Regex RestoreWord = Compile(@"\brestore");

    /// <summary>
    /// Not compiled through Compile, so token names are case-sensitive. "{Price}" yields "Price",
    /// which is not in any allowed set and is rejected.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"\{([^{}]*)\}", RegexOptions.CultureInvariant);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.CultureInvariant);
}

/// <summary>
/// One placement's constraints on generated price text.
/// </summary>
internal sealed class OfferPriceRule
{
    /// <summary>Which trial-claim matcher a placement runs. The AfterNegations kinds run the matcher
    /// on the text with negated trials removed. None runs no test.</summary>
    internal enum ClaimKind { None, Strict, PaidIntro, StrictAfterNegations, PaidIntroAfterNegations }

    public int Limit { get; }
    public IReadOnlyList<IReadOnlySet<string>> Required { get; }
    public bool MustSayCancelAnytime { get; }
    public bool NeedsNegation { get; }
    public ClaimKind Claim { get; }
    public IReadOnlySet<string> AllowedTokens { get; }

    private OfferPriceRule(
        int limit,
        ClaimKind claim,
        IReadOnlyList<IReadOnlySet<string>>? required = null,
        bool cancelAnytime = false,
        bool negation = false,
        IReadOnlySet<string>? tokens = null)
    {
        Limit = limit;
        // An empty Required list makes the group check pass vacuously, because All over zero
        // groups is true.
        Required = required ?? Array.Empty<IReadOnlySet<string>>();
        MustSayCancelAnytime = cancelAnytime;
        NeedsNegation = negation;
        Claim = claim;
        // Placements without an explicit token set accept the full price vocabulary but not
        // {store}, which only the Withheld sets allow.
        AllowedTokens = tokens ?? OfferTextPolicy.PriceTokens;
    }

    private static IReadOnlySet<string> S(params string[] v) => new HashSet<string>(v, StringComparer.Ordinal);

    /// <summary>Returns the text when allowed, null when not.</summary>
    public string? Check(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // The AfterNegations kinds pass a null claim here, because the raw text may still contain
        // a denied trial. They are checked after the negations are removed, below.
        bool unit = Claim is ClaimKind.None or ClaimKind.Strict or ClaimKind.PaidIntro;
        Regex? claim = (Claim, unit) switch
        {
            (ClaimKind.Strict, true) => OfferTextPolicy.StrictClaim,
            (ClaimKind.PaidIntro, true) => OfferTextPolicy.PaidIntroClaim,
            _ => null,
        };
        if (!OfferTextPolicy.IsAllowed(text, Limit, AllowedTokens, claim))
        {
            return null;
        }

        if (Claim is ClaimKind.StrictAfterNegations or ClaimKind.PaidIntroAfterNegations)
        {
            // A denied trial ("no free trial") is allowed, so the strict matcher runs on the text
            // with those negations removed.
            string guardedText = OfferTextPolicy.WithoutNegatedTrials(text);
            // StrictClaim runs after removal, so "no trial, just {price}{per}" passes, but "no
            // trial today, free trial later" fails on the remaining "free trial".
            if (OfferTextPolicy.StrictClaim.IsMatch(guardedText))
            {
                return null;
            }

            // Paid-reference placements must also pass the paid-intro matcher.
            if (Claim == ClaimKind.PaidIntroAfterNegations
                && OfferTextPolicy.PaidIntroClaim.IsMatch(guardedText))
            {
                return null;
            }
        }

        // Every required group needs at least one of its tokens present.
        HashSet<string> present = OfferTextPolicy.Tokens(text).ToHashSet(StringComparer.Ordinal);
        if (!Required.All(group => group.Any(present.Contains)))
        {
            return null;
        }

        // This is a literal, case-insensitive substring. "Cancel anytime." passes, while "cancel
        // any time" fails.
        if (MustSayCancelAnytime && text.IndexOf("cancel anytime", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return null;
        }

        // Withheld copy must state a denial. NegatedTrial removal alone does not prove one is
        // present, so "no", "not", "can't" and the like are required separately.
        if (NeedsNegation && !OfferTextPolicy.Negation.IsMatch(text))
        {
            return null;
        }

        return text;
    }

    /// <summary>
    /// The 40-character limit applies to units and 120 to subs. Length is counted in UTF-16 code
    /// units, so an emoji counts as 2.
    /// </summary>
    public static readonly OfferPriceRule FreeUnit = new(40, ClaimKind.None, new[] { S("intro_term", "intro_length") });
    public static readonly OfferPriceRule PaidUnit = new(40, ClaimKind.PaidIntro, new[] { S("intro_term", "intro_length") });
    /// <summary>
    /// Required groups are ANDed and the tokens within a group are ORed: both {price} and {per}
    /// must appear.
    /// </summary>
    public static readonly OfferPriceRule FreeSub = new(120, ClaimKind.None, new[] { S("price"), S("per") }, cancelAnytime: true);
    public static readonly OfferPriceRule PaidSub = new(120, ClaimKind.PaidIntro, new[] { S("price"), S("per") }, cancelAnytime: true);

    public static readonly OfferPriceRule FreeBilledUnit = new(40, ClaimKind.None, new[] { S("per") });
    public static readonly OfferPriceRule PaidBilledUnit = new(40, ClaimKind.PaidIntro, new[] { S("per") });
    /// <summary>
    /// BilledTokens excludes the intro tokens, so an intro price placeholder here fails IsAllowed.
    /// </summary>
    public static readonly OfferPriceRule BilledUnit = new(40, ClaimKind.Strict, new[] { S("per") }, tokens: OfferTextPolicy.BilledTokens);
    public static readonly OfferPriceRule FreeBilledSub = new(120, ClaimKind.None, new[] { OfferTextPolicy.LengthTokens }, cancelAnytime: true);
    // Required: {intro_price} and a trial-length name.
    public static readonly OfferPriceRule PaidBilledSub = new(120, ClaimKind.PaidIntro, new[] { S("intro_price"), OfferTextPolicy.LengthTokens }, cancelAnytime: true);
    public static readonly OfferPriceRule BilledSub = new(120, ClaimKind.StrictAfterNegations, tokens: OfferTextPolicy.BilledTokens);

    public static readonly OfferPriceRule OnceUnit = new(40, ClaimKind.Strict, tokens: OfferTextPolicy.OnceTokens);
    public static readonly OfferPriceRule OnceSub = new(120, ClaimKind.Strict, tokens: OfferTextPolicy.OnceTokens);

    /// <summary>
    /// Withheld allows {store} and every price token, but still rejects literal amounts through the
    /// currency check.
    /// </summary>
    public static readonly OfferPriceRule Withheld = new(120, ClaimKind.StrictAfterNegations, negation: true, tokens: OfferTextPolicy.WithheldTokens);
    public static readonly OfferPriceRule WithheldPaidRef = new(120, ClaimKind.PaidIntroAfterNegations, negation: true, tokens: OfferTextPolicy.WithheldTokens);
}
