using System.ComponentModel;

namespace BravelyAccount;

/// <summary>The manager's diagnostics side: whether a manual report can go up, and the access state a report carries.</summary>
public sealed partial class BravelyAccountManager
{
    private readonly object diagnosticsGate = new();
    private EventHandler? canSendDiagnosticReportChanged;
    private bool canSendSeen;

    /// <summary>A manual report is sent under the signed-in account, so it can be sent only while one is signed in.</summary>
    public bool CanSendDiagnosticReport =>
        Account is not null && CurrentState is State.SignedIn or State.SignedInOffline;

    /// <summary>Raised when <see cref="CanSendDiagnosticReport"/> flips, on the thread that changed the account state.</summary>
    public event EventHandler? CanSendDiagnosticReportChanged
    {
        add
        {
            lock (diagnosticsGate)
            {
                // The manager starts watching its own state at the first subscription.
                if (canSendDiagnosticReportChanged is null)
                {
                    canSendSeen = CanSendDiagnosticReport;
                    PropertyChanged -= OnDiagnosticsStateChanged;
                    PropertyChanged += OnDiagnosticsStateChanged;
                }
                canSendDiagnosticReportChanged += value;
            }
        }
        remove { lock (diagnosticsGate) canSendDiagnosticReportChanged -= value; }
    }

    /// <summary>The access-state token a diagnostic report carries (the <c>access_state</c> vocabulary).</summary>
    public string DiagnosticsAccessState
    {
        get
        {
            if (Account is null || CurrentState is State.SignedOut or State.SigningIn or State.Failed) return "signed_out";
            var appPro = config.AppSlug + "_pro";
            if (Entitlements.Any(e => e.Active && (e.LookupKey == appPro || e.LookupKey == "bravely_premium"))) return "entitled";
            if (Trial is { } trial) return trial.Active ? "trial_active" : "trial_expired";
            return LastEntitlementReadResolved ? "unentitled" : "unknown";
        }
    }

    private void OnDiagnosticsStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(Account) or nameof(CurrentState))) return;
        EventHandler? handler;
        lock (diagnosticsGate)
        {
            var now = CanSendDiagnosticReport;
            if (now == canSendSeen) return;
            canSendSeen = now;
            handler = canSendDiagnosticReportChanged;
        }
        handler?.Invoke(this, EventArgs.Empty);
    }
}
