using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

/// <summary>The onboarding screens' copy table.</summary>
public static class OnboardingCopy
{
    /// <summary>The placeholder for the app's name.</summary>
    public const string AppNameToken = "{app}";

    /// <summary>The single onboarding call-to-action.</summary>
    public const string WelcomeCta = "Get started";

    /// <summary>The terms link's label.</summary>
    public const string Terms = "Terms";

    /// <summary>The privacy link's label.</summary>
    public const string Privacy = "Privacy";

    /// <summary>The chooser's upgrade option.</summary>
    public const string ChooserSeeOffers = "See Offers Now";

    /// <summary>The chooser's default path.</summary>
    public const string ChooserTryNow = "Try Now, No Card Required";

    /// <summary>The tag on the try-now row.</summary>
    public const string ChooserTryNowTag = "24 HOURS";

    /// <summary>The no-card trial's name.</summary>
    public const string NoCardTrialName = "24-Hour No-Card Trial";

    /// <summary>The footer's signed-in-as line; the address is appended.</summary>
    public const string FooterSignedInAs = "Signed in as ";

    /// <summary>The footer's sign-out-and-sign-in-again path.</summary>
    public const string FooterUseDifferentAccount = "Use a different account";

    /// <summary>The footer's purchase restore.</summary>
    public const string FooterSyncPurchases = "Sync purchases";

    /// <summary>The footer's restore label.</summary>
    public const string FooterRestorePurchases = "Sync purchases";

    /// <summary>The footer's quit.</summary>
    public const string FooterQuit = "Quit";

    /// <summary>The footer's sign-out.</summary>
    public const string FooterSignOut = "Sign out";

    /// <summary>The full-pane offer screen's way back.</summary>
    public const string OffersBack = "← Back";

    /// <summary>The offer screen's standalone exit.</summary>
    public const string OffersClose = "Close";

    /// <summary>The trial chip's lead.</summary>
    public const string ChipLead = "24-Hour Trial";

    /// <summary>The trial chip's button label.</summary>
    public const string ChipSeeOffers = "See offers";

    /// <summary>The nudge's keep-trying button label.</summary>
    public const string NudgeKeepTrying = "Keep Trying for Free";

    /// <summary>The expiry wall's headline.</summary>
    public const string ExpiryHeadline = "Your 24-hour trial is up.";

    /// <summary>The expiry wall's warmth line.</summary>
    public const string ExpirySubhead = "Everything you made is still here.";

    /// <summary>The expiry wall's upgrade button.</summary>
    public const string ExpirySeeOffers = "See Offers";

    /// <summary>The expiry wall's extension button.</summary>
    public const string ExpiryExtend = "+24 Hours";

    /// <summary>The expiry wall's extension tag.</summary>
    public const string ExpiryExtendTag = "1 time only";

    /// <summary>The banner when the trial cannot start.</summary>
    public const string TrialStartFailed = "We couldn't start that just now. Please try again.";

    /// <summary>The banner when the extension call fails.</summary>
    public const string TrialExtendFailed = "We couldn't add those hours just now. Please try again.";

    /// <summary>The banner when a free-gift claim fails.</summary>
    public const string ClaimGiftFailed = "We couldn't add that to your account just now. Please try again.";

    /// <summary>The banner when checkout cannot start.</summary>
    public const string CheckoutStartFailed = "We couldn't start your purchase. Please try again.";

    /// <summary>The banner when a restore finds nothing.</summary>
    public const string RestoreNothingFound = "No active purchase found on this account.";

    /// <summary>The cross-device card's email way.</summary>
    public const string CrossDeviceEmailMe = "Email me the link";

    /// <summary>The cross-device card's platform question.</summary>
    public const string CrossDeviceWhichDesktop = "Which computer?";

    /// <summary>The Mac label.</summary>
    public const string DesktopPlatformMac = "Mac";

    /// <summary>The Windows label.</summary>
    public const string DesktopPlatformWindows = "Windows";

    /// <summary>The Linux label.</summary>
    public const string DesktopPlatformLinux = "Linux";

    /// <summary>The email action's confirmation line.</summary>
    public const string CrossDeviceEmailSent = "Sent. Check your inbox.";

    /// <summary>The email action's failure line.</summary>
    public const string CrossDeviceEmailUnavailable = "Couldn't send that just now. The other two ways still work.";

    /// <summary>The cross-device card's three-ways header.</summary>
    public const string CrossDeviceWaysTitle = "Three ways to get it";

    /// <summary>The steps' primary button.</summary>
    public const string Continue = "Continue";

    /// <summary>The steps' secondary button.</summary>
    public const string Skip = "Skip";

    /// <summary>The first success beat's word.</summary>
    public const string SuccessBeat = "Nice.";

    /// <summary>The annual option's badge.</summary>
    public const string AnnualBadgeIva = "BEST VALUE";

    /// <summary>The premium title.</summary>
    public const string PremiumTitle = "Lumora Premium";

    /// <summary>The monthly rate's unit.</summary>
    public const string BilledMonthlyUnit = "per month";

    /// <summary>The annual rate's unit.</summary>
    public const string BilledAnnualUnit = "per year";

    /// <summary>The recurring form's reassurance.</summary>
    public const string CancelAnytime = "cancel anytime";

    /// <summary>The monthly-to-annual upsell's button.</summary>
    public const string GoAnnualCta = "Go annual";

    /// <summary>The chooser's body text.</summary>
    public static string ChooserBody(string appName) => $"{Name(appName)} is a premium, paid app with both subscription and non-subscription options available.";

    /// <summary>The full-pane offer screen's headline.</summary>
    public static string OffersHeadline(string appName) => $"Choose how you'd like to keep {Name(appName)}.";

    /// <summary>The chip's text: the lead, a middot, then the time remaining.</summary>
    public static string ChipText(System.TimeSpan remaining) => $"{ChipLead} · {RemainingText(remaining)}";

    /// <summary>The chip's tooltip, the same as its text.</summary>
    public static string TrialTooltip(System.TimeSpan remaining) => ChipText(remaining);

    /// <summary>The readable time remaining, hours and minutes, for the countdown mode.</summary>
    public static string RemainingText(System.TimeSpan remaining)
    {
        // Zero and negative spans both show "0m left", so an expired or overshot countdown never
        // prints a negative number. This differs from the under-a-minute case below, which still
        // has time on the clock.
        if (remaining <= System.TimeSpan.Zero) return "0m left";
        // Flooring TotalHours counts whole hours past 24, so a span of 30 hours shows "30h 0m
        // left" and not a day count.
        var hours = (int)System.Math.Floor(remaining.TotalHours);
        // Minutes are taken from the floored total minutes minus whole hours, so the result stays
        // in 0 to 59 and seconds are dropped. For example, 1 hour 59 minutes 50 seconds gives
        // hours 1 and minutes 119 - 60 = 59, which shows "1h 59m left" rather than rounding up to
        // two hours.
        var minutes = (int)System.Math.Floor(remaining.TotalMinutes) - (hours * 60);
        // Once at least one hour is left, the minutes part always shows, even at zero. For
        // example, exactly 2 hours gives "2h 0m left". The invariant culture keeps the digits the
        // same whatever the device's locale.
        if (hours > 0) return $"{hours.ToString(System.Globalization.CultureInfo.InvariantCulture)}h {minutes.ToString(System.Globalization.CultureInfo.InvariantCulture)}m left";
        // Below an hour, only minutes show. For example, 45 minutes 30 seconds gives "45m left".
        if (minutes > 0) return $"{minutes.ToString(System.Globalization.CultureInfo.InvariantCulture)}m left";
        // This is reached only for a positive span under one minute, so a trial that is still
        // running never reads as "0m left".
        return "less than a minute left";
    }

    /// <summary>The nudge's headline.</summary>
    public static string NudgeHeadline(string appName) => $"Enjoying {Name(appName)}? Try one of our plans";

    /// <summary>The final wall's headline.</summary>
    public static string FinalWallHeadline(string appName) => $"Your trial has ended. Keep {Name(appName)}:";

    /// <summary>The cross-device card's title, chosen by target.</summary>
    public static string CrossDeviceTitle(string appName, CrossDeviceTarget target) => $"Get {Name(appName)} on your {(target == CrossDeviceTarget.Mobile ? "phone" : "computer")}";

    /// <summary>The cross-device card's three ways.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> CrossDeviceThreeWays(string appName, string appSlug) =>
        [CrossDeviceEmailMe, $"Search \"{Name(appName)} Lumora\" in your app store", $"Type lumora.example/{(appSlug ?? string.Empty).ToLowerInvariant()}"];

    /// <summary>The structured form of the same three ways.</summary>
    public static System.Collections.Generic.IReadOnlyList<CrossDeviceWay> CrossDeviceWays(string appName, string appSlug) =>
        [new(1, "Open the email we just sent.", null), new(2, "Search for", $"{Name(appName)} Lumora"), new(3, "Or type", $"lumora.example/{(appSlug ?? string.Empty).ToLowerInvariant()}")];

    /// <summary>The step indicator's text.</summary>
    public static string StepProgress(int index, int count) => $"Step {(index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)} of {count.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>The annual nudge, with the savings percent from the prices.</summary>
    public static OfferNudge AnnualNudge(OfferPrices prices) => new("Go annual:", $"save {Percent(prices)}% and get 8 apps free\u00A0→");
    /// <summary>The annual nudge for callers that only carry the savings percent.</summary>
    public static OfferNudge AnnualNudge(int savePercent) => new("Go annual:", $"save {savePercent}% and get 8 apps free\u00A0→");

    /// <summary>The annual nudge as one line.</summary>
    public static string AnnualNudgeText(OfferPrices prices) { var nudge = AnnualNudge(prices); return $"{nudge.Lead} {nudge.LinkText}"; }

    /// <summary>The annual badge's savings text.</summary>
    public static string AnnualBadgeRva(OfferPrices prices) => $"SAVE {Percent(prices)}%";

    /// <summary>The annual call-to-action panel's pitch.</summary>
    public static string AnnualPitch(string appName) => $"{Name(appName)} Pro for a year, plus all 8 other Lumora apps, free";

    /// <summary>The lifetime pitch.</summary>
    public static string LifetimePitch(string appName) => $"{Name(appName)} Pro forever, plus all 8 other Lumora apps, free, forever";

    /// <summary>The premium title for one app.</summary>
    public static string HookTitle(string appName) => $"{Name(appName)} Pro";

    /// <summary>Whether copy is free of banned phrases and vendor names.</summary>
    public static bool IsAllowed(string copy)
    {
        // Null or empty copy has nothing to screen, so it passes instead of throwing from
        // Contains.
        if (string.IsNullOrEmpty(copy)) return true;
        // Both lists use ordinal, case-insensitive substring matching. A banned entry embedded
        // anywhere in a longer string blocks the whole copy, whatever its casing. For example,
        // "Pay with STRIPE today" fails because of "Stripe".
        foreach (var phrase in BannedPhrases)
            if (copy.Contains(phrase, System.StringComparison.OrdinalIgnoreCase)) return false;
        // Vendor names are checked only after every banned phrase has failed to match. The order
        // changes only which list blocks the copy first, not the result.
        foreach (var vendor in BannedVendorNames)
            if (copy.Contains(vendor, System.StringComparison.OrdinalIgnoreCase)) return false;
        // Copy passes only when no entry from either list appears in it.
        return true;
    }

    /// <summary>The savings percent of the given prices, or of the default prices.</summary>
    private static int Percent(OfferPrices prices) => (prices ?? OfferPrices.Default).SavePercent;

    /// <summary>The app's name, or a generic stand-in when it is blank.</summary>
    private static string Name(string appName) => !string.IsNullOrWhiteSpace(appName) ? appName : "this app";

    /// <summary>The success beat's duration.</summary>
    public static readonly System.TimeSpan SuccessBeatDuration = System.TimeSpan.FromMilliseconds(900);

    /// <summary>The banned phrases.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> BannedPhrases =
        ["maybe later", "skip for now", "continue free", "all 9 apps for $95.99", "buy the bundle", "free pass"];

    /// <summary>The banned vendor names.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> BannedVendorNames =
        ["RevenueCat", "Paddle", "Stripe", "Cloudflare", "Firebase", "Velopack", "Sparkle", "Resend"];
}
