/*
 * Holds the app's fixed identity, entitlement, endpoint and update-feed settings as compile-time
 * constants, grouped into nested static classes. It also has two computed properties. Version is
 * read from the entry assembly on each access, and ConfigDir is resolved from the environment on
 * each access, so neither is cached. There is no mutable state and no required call order.
 */
using System;
using System.IO;
using System.Reflection;

namespace TerminalTags;

/// <summary>
/// Single source of truth for app identity / bundle ids / channels.
/// </summary>
public static class Constants
{
    /// <summary>
    /// AppName is also the last segment of ConfigDir, so renaming it moves where the config is
    /// looked up. Const values are copied into callers at compile time, so other assemblies must be
    /// rebuilt to see a change.
    /// </summary>
    public const string AppName = "Terminal Tags";
    public const string BundleId = "dev.tagsvendor.terminaltags";

    /// <summary>Terminal Tags system accent #d97706 (amber).</summary>
    public const string AccentHex = "#d97706";

    public static string Version
    {
        get
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public const string InstallChannel = "velopack";

    // --- Entitlement identifiers ---
    public const string ProEntitlement = "terminaltags_pro";
    /// <summary>
    /// These match the nested RevenueCat values, but they are separate constants, so editing one
    /// set does not change the other.
    /// </summary>
    public const string BundleEntitlement = "bravely_premium";

    /// <summary>
    /// 72 hours is three days.
    /// </summary>
    public const int OfflineGraceHours = 72;

    /// <summary>~/.config/Terminal Tags/</summary>
    public static string ConfigDir
    {
        get
        {
            // An unset, empty or whitespace-only value counts as absent and falls back to the
            // platform's ApplicationData folder.
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var root = string.IsNullOrWhiteSpace(xdg)
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : xdg;
            // With XDG_CONFIG_HOME set to /home/u/.cfg, this gives /home/u/.cfg/Terminal Tags.
            return Path.Combine(root, AppName);
        }
    }

    public static class RevenueCat
    {
        public const string ApiKey = "REVENUECAT_API_KEY";
        public const string ProEntitlement = "terminaltags_pro";
        public const string BundleEntitlement = "bravely_premium";
        public const string OfferingId = "terminaltags";
        /// <summary>
        /// The readonly modifier fixes only the array reference, not its elements.
        /// </summary>
        public static readonly string[] ProEntitlementIds =
            { "terminaltags_pro", "bravely_premium" };
        public const int OfflineGraceHours = 72;
    }

    public static class Analytics
    {
        // Direct capture, no SDK.
        public const string PostHogApiKey = "POSTHOG_API_KEY";
        public const string PostHogHost = "https://us.i.posthog.com";
    }

    public static class Diagnostics
    {
        public const string ClientKind = "terminaltags-linux";
        public const string UploadUrl = "https://identity.tagsvendor.example/diagnostics";
        public const string HealthUrl = "https://identity.tagsvendor.example/health";
        public const string ThrottleFileName = "diagnostic-throttle.json";
    }

    public static class Identity
    {
        public const string AppSlug = "terminaltags";
        public const string Platform = "linux";
        public const string EntitlementsUrl = "https://identity.tagsvendor.example/api/entitlements";
        public const string CheckoutSessionsUrl = "https://identity.tagsvendor.example/api/checkout/sessions";
        public const string WhoamiUrl = "https://identity.tagsvendor.example/api/whoami";
        public const string DiagnosticsUrl = "https://identity.tagsvendor.example/diagnostics";
    }

    public static class Links
    {
        public const string MarketingUrl = "https://tagsvendor.example/terminaltags";
        public const string PrivacyUrl = "https://tagsvendor.example/privacy/terminaltags";
        public const string TermsUrl = "https://tagsvendor.example/terms/terminaltags";
        public const string SupportUrl = "https://tagsvendor.example/contact?app=terminaltags&platform=linux";
        public const string ReportIssueUrl = "https://tagsvendor.example/contact?app=terminaltags&platform=linux&topic=bug";
        public const string ManageFallbackUrl = "https://tagsvendor.example/account";
    }

    public static class Updates
    {
        /// <summary>Feed base; <c>stable-latest.json</c> / <c>beta-latest.json</c> per channel.</summary>
        public const string FeedBaseUrl = "https://tagsvendor.example/appcast/terminaltags-linux/";
        public const string StableChannel = "linux";
        public const string BetaChannel = "linux-beta";
        public const string FeedOverrideEnvVar = "TERMINALTAGS_UPDATE_FEED_URL";
        /// <summary>
        /// This has the same value as the top-level InstallChannel.
        /// </summary>
        public const string InstallChannel = "velopack";
    }
}
