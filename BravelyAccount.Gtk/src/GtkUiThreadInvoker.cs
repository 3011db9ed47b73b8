namespace BravelyAccountGtk;

using BravelyAccount.Diagnostics;

/// <summary>Gtk implementation of <see cref="IUiThreadInvoker" />: posts work from background threads onto the GLib main loop.</summary>
/// <remarks>
///     ### Lifecycle contract
///
///     <para>
///         Pass a cancellation predicate tied to the display owner's shutdown. Once it is true, Post
///         drops the action and does not queue onto a main loop that will no longer run it.
///     </para>
/// </remarks>
public sealed class GtkUiThreadInvoker: IUiThreadInvoker
{
    // Captured in the constructor, which the Gtk apps run on their main thread,
    // so CheckAccess is true there and false on the helper that must marshal back.
    private readonly int mainThreadId;
    private readonly Func<bool>? isShuttingDown;

    /// <summary>
    /// Test seam: the internal constructor swaps in a recording queue so Post can be checked
    /// without a running GLib main loop.
    /// </summary>
    private readonly Action<Action> enqueue;

    /// <param name="isShuttingDown">
    ///     Returns true once the display owner asked GLib to quit.
    ///     Omit for a client that never quits. The Gtk apps pass
    ///     their real shutdown state.
    /// </param>
    public GtkUiThreadInvoker( Func<bool>? isShuttingDown = null ): this( Environment.CurrentManagedThreadId,
                                                                          QueueAtHighPriority,
                                                                          isShuttingDown ) { }

    internal GtkUiThreadInvoker( int mainThreadId, Action<Action> enqueue, Func<bool>? isShuttingDown )
    {
        // The enqueue delegate is required; the shutdown predicate may be null, meaning the
        // invoker never refuses.
        ArgumentNullException.ThrowIfNull( enqueue );

        this.mainThreadId = mainThreadId;
        this.enqueue      = enqueue;
        this.isShuttingDown = isShuttingDown;
    }

    /// <inheritdoc />
    public bool CheckAccess() => Environment.CurrentManagedThreadId == this.mainThreadId;

    /// <inheritdoc />
    public bool Post( Action action )
    {
        ArgumentNullException.ThrowIfNull( action );

        try
        {
            // Checked before queuing: once the owner has asked GLib to quit, a queued idle would
            // never run, so the action is dropped and false reported.
            if ( this.isShuttingDown?.Invoke() == true )
            {
                return false;
            }

            // The wrapper runs on the main loop; the try inside it guards the callback, while the
            // outer try only covers the act of queuing.
            this.enqueue( () =>
            {
                try
                {
                    action();
                }
                catch ( Exception ex ) when ( ex is not OutOfMemoryException )
                {
                    // An exception escaping into the GLib callback would tear down the whole
                    // Gtk app from work that has no business being fatal. Out-of-memory still
                    // propagates.
                    System.Diagnostics.Trace.TraceError( "Posted UI action failed: {0}", ex );
                }
            } );

            // True means queued, not run: the action can still be dropped if the main loop exits
            // first.
            return true;
        }
        catch ( Exception ex ) when ( ex is not OutOfMemoryException )
        {
            // IdleAdd needs an initialized GLib main context. A completion arriving after
            // main-loop shutdown reports that it was not posted.
            return false;
        }
    }

    // -100 is GLib's high priority.
    private static void QueueAtHighPriority( Action action )
        => GLib.Functions.IdleAdd( -100,
                                   () =>
                                   {
                                       // Returning false from the idle callback removes the
                                       // source, so each post runs exactly once.
                                       action();

                                       return false;
                                   } );
}
