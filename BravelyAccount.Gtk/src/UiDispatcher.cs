/*
 * Routes actions to a UI thread through an enqueue delegate passed once to Initialize, which also
 * records the calling thread as the UI thread, so it must be called from that thread. Post and
 * both InvokeAsync overloads run the action inline when Initialize has not run or the caller is
 * already on the UI thread. Otherwise they hand it to the delegate. InvokeAsync returns a task
 * that ends with the action's result or exception.
 */
namespace BravelyAccountGtk;

public static class UiDispatcher
{
    private static Action<Action>? _enqueue;
    /// <summary>
    /// Starts at -1 so that no thread counts as the UI thread until Initialize runs, because
    /// managed thread ids are positive.
    /// </summary>
    private static int             _uiThreadId = -1;

    public static void Initialize(Action<Action> enqueue)
    {
        _enqueue    = enqueue ?? throw new ArgumentNullException(nameof(enqueue));
        _uiThreadId = Environment.CurrentManagedThreadId;
    }

    public static bool IsOnUiThread =>
        Environment.CurrentManagedThreadId == _uiThreadId;

    // Fire-and-forget post from any thread.
    public static void Post(Action action)
    {
        if (action is null) return;
        if (_enqueue is null || IsOnUiThread)
        {
            action();
            return;
        }
        _enqueue(action);
    }

    // Await completion of action on UI thread.
    public static Task InvokeAsync(Action action)
    {
        if (action is null)
            return Task.CompletedTask;

        if (_enqueue is null || IsOnUiThread)
        {
            try { action(); return Task.CompletedTask; }
            catch (Exception ex) { return Task.FromException(ex); }
        }

        // With RunContinuationsAsynchronously, code awaiting this task does not resume inside the
        // queued callback on the UI thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _enqueue(() =>
        {
            try   { action(); tcs.SetResult(); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task;
    }

    public static Task<T> InvokeAsync<T>(Func<T> func)
    {
        // Unlike the non-generic overload, a null func throws here instead of returning a
        // completed task.
        if (func is null) throw new ArgumentNullException(nameof(func));

        if (_enqueue is null || IsOnUiThread)
        {
            try { return Task.FromResult(func()); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }

        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _enqueue(() =>
        {
            try   { tcs.SetResult(func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task;
    }
}
