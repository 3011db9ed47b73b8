/*
 * Receives one named step with a read-only bag of named properties.
 */
using System.Collections.Generic;

namespace BravelyAccount.Onboarding
{
    public interface IJourneySink
    {
        void Capture(string step, IReadOnlyDictionary<string, object> props);
    }
}
