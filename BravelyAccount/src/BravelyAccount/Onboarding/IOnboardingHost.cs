/*
 * Abstracts the display side of onboarding: it shows a step from its context, returns the step's
 * verdict and can play a success beat.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount.Onboarding
{
    public interface IOnboardingHost
    {
        void Resize(OnboardingStepSize size);

        Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct);

        Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct);

        /// <summary>
        /// Nullable, so callers must handle no frame.
        /// </summary>
        AnchorRect? AnchorFrame(AnchorRef anchor);

        void Dismiss();
    }
}
