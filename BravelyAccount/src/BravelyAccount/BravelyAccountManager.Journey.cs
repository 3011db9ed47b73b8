namespace BravelyAccount;

public sealed partial class BravelyAccountManager
{
    private Onboarding.BravelyJourney? journey;

    /// <summary>Where journey events go; set by the app before the journey is first used.</summary>
    public Onboarding.IJourneySink JourneySink { get; set; } = Onboarding.NullJourneySink.Instance;

    /// <summary>
    /// The onboarding journey of this app, made on first use; events go to <see cref="JourneySink"/>. It takes the install id once one is known.
    /// </summary>
    public Onboarding.BravelyJourney Journey
    {
        get
        {
            var j = LazyInitializer.EnsureInitialized(ref journey, () => new Onboarding.BravelyJourney(
                JourneySink, config.AppSlug, config.Platform, config.ClientVersion, config.LibVersion, InstallId));
            j.InstallId ??= InstallId;
            return j;
        }
    }
}
