namespace BravelyAccount.Onboarding
{
    /// <summary>
    /// What Bravely has been told about this device's access, and whether that
    /// has ever settled.
    /// </summary>
    public sealed class BravelyAccessVerdict
    {
        /// <summary>The retained verdict.</summary>
        public AccessState Current
        {
            // The lock on this makes the whole AccessState reference readable while Observe is
            // writing it.
            get { lock (this) return current; }
        }

        /// <summary>True once any answer has ever been recorded.</summary>
        public bool HasVerdict => Current.Kind != AccessStateKind.Unknown;

        /// <summary>
        /// Records an observed verdict. An <c>Unknown</c> observation never
        /// demotes a settled one - reachability is not truth.
        /// Returns the retained verdict.
        /// </summary>
        public AccessState Observe(AccessState observed)
        {
            lock (this)
            {
                // Only known verdicts replace the current one, so once settled, the value can
                // change again only through another known verdict or Clear.
                if (observed.Kind != AccessStateKind.Unknown)
                    current = observed;
                return current;
            }
        }

        /// <summary>Discards the verdict; idempotent.</summary>
        public void Clear()
        {
            lock (this)
                current = AccessState.Unknown;
        }

        private AccessState current = AccessState.Unknown;
    }
}
