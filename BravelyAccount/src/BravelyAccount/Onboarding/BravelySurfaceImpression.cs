namespace BravelyAccount.Onboarding
{
    /// <summary>
    /// Fires a surface-shown at most once per instance.
    /// </summary>
    public sealed class BravelySurfaceImpression
    {
        /// <summary>
        /// 0 means not yet fired and 1 means fired. It is an int so Interlocked.Exchange can claim
        /// it.
        /// </summary>
        private int fired;

        public bool HasFired => Volatile.Read(in fired) != 0;

        /// <summary>
        /// Emits a surface-shown for <paramref name="journey"/> once, or - when
        /// the host must own the journey - runs <paramref name="onShown"/>
        /// once and records the impression on its behalf. Returns whether this
        /// call did the work.
        /// </summary>
        public bool Fire(BravelyJourney? journey, Action? onShown, Action<BravelyJourney> emit)
        {
            ArgumentNullException.ThrowIfNull(emit);
            // This is a cheap early exit only. The Exchange below is what stops two threads that
            // race past it from both firing.
            if (HasFired)
                return false;

            // When the host owns the journey, journey may be null. onShown takes priority over
            // emit.
            if (onShown is not null)
            {
                if (Interlocked.Exchange(ref fired, 1) != 0)
                    return false;
                Safely(onShown);
                return true;
            }

            // With no callback and no journey, nothing is recorded, so a later call with a journey
            // can still fire.
            if (journey is null)
                return false;
            if (Interlocked.Exchange(ref fired, 1) != 0)
                return false;
            Safely(() => emit(journey));
            return true;
        }

        /// <summary>Allows the impression to fire again.</summary>
        public void Reset() => Volatile.Write(ref fired, 0);

        // Emitting must never break the host's rendering, so any fault is swallowed.
        private static void Safely(Action action)
        {
            try
            {
                action();
            }
            catch
            {
                // Measurement never outranks rendering.
            }
        }
    }
}
