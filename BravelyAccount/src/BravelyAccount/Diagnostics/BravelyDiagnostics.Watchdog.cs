namespace BravelyAccount.Diagnostics;

public sealed partial class BravelyDiagnostics
{
    /// <summary>
    /// One watchdog interval: with no ping outstanding, queues a ping (<see cref="Heartbeat"/>) on
    /// the UI thread; with one outstanding for <see cref="StallThreshold"/>, the UI thread is
    /// stalled - recorded once as a step and an automatic report. A tick gap of several intervals
    /// means the process was suspended, so the outstanding ping starts its wait again.
    /// </summary>
    internal void WatchdogTick()
    {
        IUiThreadInvoker? uiThread;
        lock (this.gate) uiThread = this.invoker;
        if (uiThread is null) return;
        bool post = false, stalled = false;
        long now;
        lock (this.watchGate)
        {
            if (this.watchdog is null) return;   // stopped by a clean exit
            now = this.clock.GetTimestamp();
            var resumed = this.clock.GetElapsedTime(this.lastTickAt, now) > WatchdogInterval * 3;
            this.lastTickAt = now;
            if (this.pingQueuedAt is { } queued)
            {
                if (resumed && !this.stallReported) this.pingQueuedAt = now;
                else if (!this.stallReported && this.clock.GetElapsedTime(queued, now) >= StallThreshold)
                    this.stallReported = stalled = true;
            }
            else
            {
                this.pingQueuedAt = now;
                post = true;
            }
        }
        if (post)
        {
            bool posted;
            try { posted = uiThread.Post(this.Heartbeat); } catch { posted = false; }
            // A ping that was never queued cannot answer, so it must not read as a stall.
            if (!posted)
                lock (this.watchGate)
                    if (this.pingQueuedAt == now) this.pingQueuedAt = null;
        }
        if (stalled)
        {
            this.StepCore("ui_stalled", null, writeNow: true);
            this.FireAutoReport("ui_stalled");
        }
    }
}
