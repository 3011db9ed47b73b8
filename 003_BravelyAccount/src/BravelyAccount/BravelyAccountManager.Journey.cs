namespace BravelyAccount;

public sealed partial class BravelyAccountManager
{
    private Onboarding.BravelyJourney? journey;

    /// <summary>
    /// The onboarding journey of this app, made on first use; events go nowhere until a sink is
    /// set. It takes the install id once one is known.
    /// </summary>
    public Onboarding.BravelyJourney Journey
    {
        get
        {
            var j = LazyInitializer.EnsureInitialized(ref journey, () => new Onboarding.BravelyJourney(
                Onboarding.NullJourneySink.Instance, config.AppSlug, config.Platform, config.ClientVersion, config.LibVersion, InstallId));
            j.InstallId ??= InstallId;
            return j;
        }
    }
}
