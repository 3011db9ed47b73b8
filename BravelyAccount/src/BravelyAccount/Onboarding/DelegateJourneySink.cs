/*
 * Wraps a caller-supplied delegate so each Capture call forwards step and props to it unchanged;
 * the constructor rejects a null delegate, so Capture never invokes null.
 */
namespace BravelyAccount.Onboarding;

/// <summary>
/// Adapts a capture delegate into an <see cref="IJourneySink"/>.
/// </summary>
public sealed class DelegateJourneySink : IJourneySink
{
   private readonly Action<string, IReadOnlyDictionary<string, object>> capture;

   public DelegateJourneySink(Action<string, IReadOnlyDictionary<string, object>> capture)
   {
      ArgumentNullException.ThrowIfNull(capture);
      this.capture = capture;
   }

   public void Capture(string step, IReadOnlyDictionary<string, object> props) =>
      capture(step, props);
}
