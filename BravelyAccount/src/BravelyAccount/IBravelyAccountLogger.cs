namespace BravelyAccount;

/// <summary>The non-PII log sink a host app gives the account library.</summary>
public interface IBravelyAccountLogger
{
    void Log(BravelyLogLevel level, string eventName, IReadOnlyDictionary<string, string>? fields);
}
