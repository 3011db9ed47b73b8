using System.Globalization;

namespace BravelyAccount;

/// <summary>
/// Severity levels for the non-PII logging surface of the shared account
/// library. The lib never logs to a console or framework itself — consumer
/// apps inject a logger, and the default is a no-op
/// <see cref="NullBravelyAccountLogger.Instance"/>.
/// </summary>
/// <remarks>
/// <list type="number">
///   <item><see cref="NullBravelyAccountLogger"/> — the default sink.</item>
///   <item><see cref="ActionBravelyAccountLogger"/> — convenience adapter that
///     wraps an <see cref="Action{BravelyLogLevel, String, IReadOnlyDictionary{String,String}}"/>
///     callback.</item>
///   <item><see cref="BravelyLog"/> — internal emit helper that projects
///     handled-exception context (HTTP status, server error, exception type)
///     into a structured field dictionary.</item>
/// </list>
/// No exception message is ever logged — only the exception type name.
/// </remarks>
public enum BravelyLogLevel
{
    /// <summary>Verbose diagnostics.</summary>
    Debug,
    /// <summary>Normal user-observable events (sign-in started, refresh succeeded).</summary>
    Info,
    /// <summary>Non-fatal handled paths where the lib recovered.</summary>
    Warning,
    /// <summary>Handled failures the consumer should know about (network errors, 401s).</summary>
    Error,
}

/// <summary>Default no-op sink — also the safest sink for unit tests.</summary>
public sealed class NullBravelyAccountLogger : IBravelyAccountLogger
{
    /// <summary>
    /// A private constructor keeps Instance the only object of this type. The helpers rely on that
    /// when they skip work with an "is NullBravelyAccountLogger" check.
    /// </summary>
    private NullBravelyAccountLogger() { }
    /// <summary>Singleton instance for no-op logging.</summary>
    public static readonly NullBravelyAccountLogger Instance = new();
    /// <summary>
    /// Discards every call, including the fields.
    /// </summary>
    public void Log(BravelyLogLevel level, string eventName, IReadOnlyDictionary<string, string>? fields) { }
}

/// <summary>
/// Convenience adapter that wraps an
/// <see cref="Action{BravelyLogLevel, String, IReadOnlyDictionary{String, String}}"/>
/// callback so consumers can plug in an existing sink without writing a
/// class that implements <see cref="IBravelyAccountLogger"/>.
/// </summary>
public sealed class ActionBravelyAccountLogger : IBravelyAccountLogger
{
    /// <summary>
    /// The sink runs synchronously on the logging caller's thread.
    /// </summary>
    private readonly Action<BravelyLogLevel, string, IReadOnlyDictionary<string, string>?> sink;

    public ActionBravelyAccountLogger(Action<BravelyLogLevel, string, IReadOnlyDictionary<string, string>?> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        this.sink = sink;
    }

    /// <summary>
    /// Exceptions from the sink propagate out of Log. Lib-internal sites reach it through Emit,
    /// which swallows them.
    /// </summary>
    public void Log(BravelyLogLevel level, string eventName, IReadOnlyDictionary<string, string>? fields)
        => sink(level, eventName, fields);
}

/// <summary>
/// Internal emit helper — centralises the structured-field shape used by
/// every lib-internal log site.
/// </summary>
/// <remarks>
/// Emits these fields for handled exceptions:
/// <list type="bullet">
///   <item><c>endpoint</c> — endpoint name (no secrets).</item>
///   <item><c>classification</c> — short symbolic reason.</item>
///   <item><c>exception</c> — only the exception TYPE name (NEVER the message).</item>
///   <item><c>status</c> / <c>server_error</c> — direct projection from
///         <see cref="BravelyApiException"/> for HTTP failures.</item>
/// </list>
/// </remarks>
internal static class BravelyLog
{
    /// <summary>Structured (field-carrying) handled-path log for an exception the lib recovered/swallowed from.</summary>
    public static void Handled(this IBravelyAccountLogger logger, BravelyLogLevel level, string eventName, string endpoint,
        Exception ex, string classification)
    {
        // Only this exact sink is skipped. Any other logger, even an ActionBravelyAccountLogger
        // wrapping an empty action, still gets the dictionary built.
        if (logger is NullBravelyAccountLogger) return; // avoid materialising the dictionary for the no-op sink

        // Keys are fixed lowercase names matched exactly, so an ordinal comparer is enough.
        Dictionary<string, string> fields = new(StringComparer.Ordinal)
        {
            ["endpoint"] = endpoint,
            ["classification"] = classification,
            ["exception"] = ex.GetType().Name, // type name only — do NOT include exception.Message
        };
        if (ex is BravelyApiException api)
        {
            // Invariant culture keeps the status a plain digit string, e.g. 408 becomes "408"
            // whatever the user's locale.
            fields["status"] = api.StatusCode.ToString(CultureInfo.InvariantCulture);
            // server_error is added only when non-empty, so sinks must not expect the key on every
            // API failure.
            if (!string.IsNullOrEmpty(api.ServerError)) fields["server_error"] = api.ServerError!;
        }

        Emit(logger, level, eventName, fields);
    }

    /// <summary>Logger-swallow invocation — used internally for paths that should never throw.</summary>
    public static void Event(this IBravelyAccountLogger logger, BravelyLogLevel level, string eventName, IReadOnlyDictionary<string, string>? fields)
    {
        // Fields pass through unchanged, null included.
        if (logger is NullBravelyAccountLogger) return;
        Emit(logger, level, eventName, fields);
    }

    private static void Emit(IBravelyAccountLogger logger, BravelyLogLevel level, string eventName,
        IReadOnlyDictionary<string, string>? fields)
    {
        // Every exception from the sink is swallowed, so a throwing logger can never turn a
        // handled path into a failure.
        try { logger.Log(level, eventName, fields); }
        catch { /* logger must never break the caller */ }
    }
}
