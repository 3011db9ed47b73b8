namespace BravelyAccount.Diagnostics;

/// <summary>Runs work on the host's UI thread.</summary>
public interface IUiThreadInvoker
{
    /// <summary>True on the UI thread.</summary>
    bool CheckAccess();
    /// <summary>Queues the action on the UI thread; false when it was not queued.</summary>
    bool Post(Action action);
}
