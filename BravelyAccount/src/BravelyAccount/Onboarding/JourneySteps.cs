/*
 * Defines the fixed set of onboarding and purchase step names as string constants, plus two lists
 * built from them: All, which IsKnown searches with an ordinal, case-sensitive comparison, and
 * ClientJourneyRows, a subset of All. Because the constants are compile-time values, both lists
 * can be built in static field initializers. Adding a step means declaring the constant and also
 * adding it to All by hand, or IsKnown will reject it.
 */
namespace BravelyAccount.Onboarding;

/// <summary>
/// Every onboarding-funnel step name. These exact strings are the values
/// recorded as analytics event names, so they must not change casually.
/// </summary>
public static class JourneySteps
{
   // --- Client journey ---
   public const string WelcomeShown                 = "welcome_shown";
   /// <summary>
   /// IsKnown matches exactly, so "Login_Screen_Shown" or a value with a trailing space is not
   /// known, and a null step returns false before the list is searched.
   /// </summary>
   public const string LoginScreenShown             = "login_screen_shown";
   public const string SignInCompleted              = "sign_in_completed";
   public const string OnboardingStarted            = "onboarding_started";
   public const string OnboardingStepShown          = "onboarding_step_shown";
   public const string OnboardingStepCompleted      = "onboarding_step_completed";
   public const string OnboardingStepSkipped        = "onboarding_step_skipped";
   public const string FirstValueReached            = "first_value_reached";
   public const string DownloadEmailRequested       = "download_email_requested";
   public const string OnboardingCompleted          = "onboarding_completed";

   // --- Pre-install portal funnel ---
   public const string TrialChooserShown            = "trial_chooser_shown";
   /// <summary>
   /// Like every constant in the first two groups, this one is in both All and ClientJourneyRows,
   /// so it counts as known and as a client-journey row.
   /// </summary>
   public const string TrialChooserChoice           = "trial_chooser_choice";
   public const string OffersShown                  = "offers_shown";
   public const string OffersBack                   = "offers_back";
   public const string PaywallShown                 = "paywall_shown";
   public const string SlotViewed                   = "slot_viewed";
   public const string SlotSelected                 = "slot_selected";

   // --- In-app onboarding continuation ---
   public const string TrialNudgeShown              = "trial_nudge_shown";
   /// <summary>
   /// All and ClientJourneyRows list this in-app group after the checkout group, so list order
   /// differs from the order of the constants in this class.
   /// </summary>
   public const string TrialNudgeChoice             = "trial_nudge_choice";
   public const string TrialExpiryChooserShown      = "trial_expiry_chooser_shown";
   public const string TrialExpiryChoice            = "trial_expiry_choice";
   public const string TrialFinalWallShown          = "trial_final_wall_shown";
   public const string AppLanded                    = "app_landed";

   // --- Checkout and purchase outcomes ---
   public const string CheckoutStarted              = "checkout_started";
   /// <summary>
   /// In both lists the checkout group comes right after SlotSelected, starting at index 17 in All.
   /// </summary>
   public const string CheckoutCompleted            = "checkout_completed";
   public const string CheckoutFailed               = "checkout_failed";
   public const string PurchaseCompleted            = "purchase_completed";
   /// <summary>
   /// TrialStarted is in All, so IsKnown accepts it, but it is the only constant missing from
   /// ClientJourneyRows, which therefore holds 27 names against 28 in All.
   /// </summary>
   public const string TrialStarted                 = "trial_started";

   /// <summary>Whether <paramref name="step"/> is one of the known step names.</summary>
   public static bool IsKnown(string step) =>
      step != null && All.Contains(step, StringComparer.Ordinal);

   /// <summary>Every known step name, in declaration order.</summary>
   public static readonly IReadOnlyList<string> All = new[]
   {
      WelcomeShown,
      LoginScreenShown,
      SignInCompleted,
      OnboardingStarted,
      OnboardingStepShown,
      OnboardingStepCompleted,
      OnboardingStepSkipped,
      FirstValueReached,
      DownloadEmailRequested,
      OnboardingCompleted,
      TrialChooserShown,
      TrialChooserChoice,
      OffersShown,
      OffersBack,
      PaywallShown,
      SlotViewed,
      SlotSelected,
      CheckoutStarted,
      CheckoutCompleted,
      CheckoutFailed,
      PurchaseCompleted,
      TrialStarted,
      TrialNudgeShown,
      TrialNudgeChoice,
      TrialExpiryChooserShown,
      TrialExpiryChoice,
      TrialFinalWallShown,
      AppLanded,
   };

   /// <summary>
   /// Client-journey rows persisted for diagnostics parity.
   /// </summary>
   public static readonly IReadOnlyList<string> ClientJourneyRows = new[]
   {
      WelcomeShown,
      LoginScreenShown,
      SignInCompleted,
      OnboardingStarted,
      OnboardingStepShown,
      OnboardingStepCompleted,
      OnboardingStepSkipped,
      FirstValueReached,
      DownloadEmailRequested,
      OnboardingCompleted,
      TrialChooserShown,
      TrialChooserChoice,
      OffersShown,
      OffersBack,
      PaywallShown,
      SlotViewed,
      SlotSelected,
      CheckoutStarted,
      CheckoutCompleted,
      CheckoutFailed,
      PurchaseCompleted,
      TrialNudgeShown,
      TrialNudgeChoice,
      TrialExpiryChooserShown,
      TrialExpiryChoice,
      TrialFinalWallShown,
      AppLanded,
   };
}
