namespace BravelyAccount.Onboarding
{
    /// <summary>
    /// What the trial-extension control renders: whether an attempt is in
    /// flight, the guidance to show, whether the extension can still be
    /// offered, and whether the hours were added.
    /// </summary>
    public readonly record struct TrialExtendPresentation(
        bool IsBusy,
        string? ErrorMessage,
        bool ExtensionAvailable,
        bool Extended);

    /// <summary>
    /// Maps an extension attempt's outcome into flags for the control. Only the two reason codes
    /// below get special handling.
    /// </summary>
    public static class TrialExtendInteraction
    {
        /// <summary>The device's one extension was already used.</summary>
        public const string ExtensionAlreadyUsed = "extension_already_used";

        /// <summary>
        /// The device is already entitled. Neither a failure nor an extension.
        /// </summary>
        public const string AlreadyEntitled = "already_entitled";

        /// <summary>
        /// The busy presentation while an attempt is in flight.
        /// </summary>
        public static TrialExtendPresentation Started() =>
            new(IsBusy: true, ErrorMessage: null, ExtensionAvailable: true, Extended: false);

        /// <summary>
        /// Resolves a finished start attempt into what the control renders.
        ///
        /// <para>Fail-safe: on any failure the control stays enabled with the
        /// same guidance.</para>
        /// </summary>
        public static TrialExtendPresentation Resolve(
            TrialExtensionResult? result, Exception? error = null)
        {
            const string Guidance =
                "We couldn't add those hours just now. Please try again.";

            // A thrown error and a missing result are treated the same: show the guidance and
            // allow a retry.
            if (error is not null || result is null)
                return new TrialExtendPresentation(false, Guidance, true, false);

            if (result.Extended)
                return new TrialExtendPresentation(false, null, false, true);

            // An already-entitled device hides the offer without showing an error.
            if (string.Equals(result.RefusedReason, AlreadyEntitled, StringComparison.Ordinal))
                return new TrialExtendPresentation(false, null, false, false);

            // An already-used extension means this device's one extension is spent, so the
            // control retires; every other refusal leaves it retryable.
            var extensionAvailable =
                !string.Equals(result.RefusedReason, ExtensionAlreadyUsed, StringComparison.Ordinal);
            // Any unrecognised reason, including null, keeps the control available along with the
            // guidance text.
            return new TrialExtendPresentation(false, Guidance, extensionAvailable, false);
        }
    }
}
