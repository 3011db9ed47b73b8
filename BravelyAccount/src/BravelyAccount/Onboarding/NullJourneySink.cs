namespace BravelyAccount.Onboarding;

/// <summary>
/// A journey sink that discards every event.
/// </summary>
public sealed class NullJourneySink : IJourneySink
{
   /// <summary>
   /// The constructor is private, so this shared instance is the only one.
   /// </summary>
   public static readonly NullJourneySink Instance = new();

   private NullJourneySink()
   {
   }

   /// <summary>
   /// Ignores its arguments, null included, and never throws.
   /// </summary>
   public void Capture(string step, IReadOnlyDictionary<string, object> props)
   {
   }
}
