namespace BravelyAccount.Diagnostics;

/// <summary>
/// The "Send Diagnostic Report" control's state and press, over <see cref="BravelyDiagnostics"/>: shown while
/// a manual report can be offered, disabled while one is being sent. A UI binds one instance to one
/// button and refreshes it on <see cref="Changed"/>, which is raised on whatever thread the change
/// happened.
/// </summary>
public sealed class ManualReportAction
{
    public const string SendLabel = "Send Diagnostic Report";
    public const string SendingLabel = "Sending Report…";

    private readonly BravelyDiagnostics diagnostics;
    private int sending;
    private bool attached;

    /// <param name="diagnostics">The trail to report from; null means <see cref="BravelyDiagnostics.Shared"/>.</param>
    public ManualReportAction(BravelyDiagnostics? diagnostics) => this.diagnostics = diagnostics ?? BravelyDiagnostics.Shared;

    public event EventHandler? Changed;

    public bool IsSending => Volatile.Read(ref sending) != 0;
    public string Label => IsSending ? SendingLabel : SendLabel;
    public bool IsVisible => diagnostics.CanOfferManualReport;
    public bool IsEnabled => IsVisible && !IsSending;

    /// <summary>Starts following the trail's availability; repeated calls keep one subscription.</summary>
    public void Attach()
    {
        if (attached) return;
        attached = true;
        diagnostics.ManualReportAvailabilityChanged += OnAvailabilityChanged;
    }

    public void Detach()
    {
        if (!attached) return;
        attached = false;
        diagnostics.ManualReportAvailabilityChanged -= OnAvailabilityChanged;
    }

    /// <summary>
    /// Sends one report. Null when the press is refused (not offered, or one is already being
    /// sent), so no result is shown; otherwise the short code, or the failure's text.
    /// </summary>
    public async Task<ManualReportOutcome?> SendAsync(CancellationToken ct = default)
    {
        if (!IsVisible || Interlocked.Exchange(ref sending, 1) != 0) return null;
        RaiseChanged();
        try
        {
            var code = await diagnostics.SendManualReportAsync(ct).ConfigureAwait(false);
            return string.IsNullOrEmpty(code)
                ? ManualReportOutcome.Failure("The report could not be sent. Please try again.")
                : ManualReportOutcome.Success(code);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return ManualReportOutcome.Failure("The report could not be sent. Check your connection and try again.");
        }
        finally
        {
            Volatile.Write(ref sending, 0);
            RaiseChanged();
        }
    }

    private void OnAvailabilityChanged(object? sender, EventArgs e) => RaiseChanged();

    private void RaiseChanged()
    {
        try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
    }
}

/// <summary>What one manual report press came to: the short code on success, or the error text.</summary>
public sealed record ManualReportOutcome(bool Succeeded, string? Code, string? ErrorText)
{
    public static ManualReportOutcome Success(string code) => new(true, code, null);
    public static ManualReportOutcome Failure(string errorText) => new(false, null, errorText);
}
