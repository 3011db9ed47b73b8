using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;

namespace TerminalTags.Services
{
    /// <summary>
    /// Thin facade around <see cref="BravelyAccountManager"/>. One process-wide instance owns the
    /// session lifecycle (restore on launch, dispose wiring).
    /// </summary>
    public sealed class BravelyAccountObserver : IAsyncDisposable
    {
        /// <summary>
        /// This app's slug in the cross-app SKU matrix (`&lt;app&gt;_&lt;tier&gt;`).
        /// </summary>
        public const string AppSlug = "terminaltags";

        /// <summary>Semver of the embedded BravelyAccount library.</summary>
        public const string BravelyAccountLibVersion = "0.5.2";

        /// <summary>
        /// The manager is never null; even a failed CreateAsync supplies an in-memory one.
        /// </summary>
        private readonly BravelyAccountManager _manager;
        /// <summary>
        /// Null only in the in-memory fallback, where first-open tracking is disabled.
        /// </summary>
        private readonly IBravelyStorage? _storage;

        private BravelyAccountObserver(BravelyAccountManager manager, IBravelyStorage? storage)
        {
            _manager = manager;
            _storage = storage;
            _manager.PropertyChanged += OnManagerPropertyChanged;
            _manager.DeprecationNoticeReceived += OnDeprecationNoticeReceived;
        }

        public BravelyAccountManager Manager => _manager;
        public string InstallId => _manager.InstallId;

        /// <summary>
        /// One-shot first-open telemetry guard. Delegates to the library-owned
        /// <see cref="BravelyInstallMetrics.TryMarkFirstOpenAsync"/>; returns false when no storage is
        /// available.
        /// </summary>
        public Task<bool> TryMarkFirstOpenAsync(CancellationToken ct = default)
            => _storage is null ? Task.FromResult(false) : BravelyInstallMetrics.TryMarkFirstOpenAsync(_storage, ct);

        /// <summary>
        /// Create the observer and eagerly restore any cached session. Falls back to an in-memory
        /// manager with no storage if initialization fails so the app renders in a signed-out state
        /// instead of crashing on launch.
        ///
        /// Pass the same <c>installId</c> used for usage telemetry so a single user is not split into
        /// two installs.
        /// </summary>
        public static async Task<BravelyAccountObserver> CreateAsync(
            string? installId = null,
            CancellationToken ct = default)
        {
            // The config is built before the try so the fallback path can reuse it.
            var config = BravelyConfig.Production(AppSlug, AppVersionString(), BravelyAccountLibVersion);
            try
            {
                var storage = BravelyStorageFactory.CreateDefault(AppSlug);
                var manager = await BravelyAccountManager.CreateAsync(config, storage, ct: ct).ConfigureAwait(false);
                // Only seed when there is no existing on-disk id, so a stored id is never overwritten.
                var existingId = await storage.GetSecretAsync("install_id.v1", ct).ConfigureAwait(false);
                // A caller's id is written only when no non-empty id is stored, so an existing
                // install keeps its identity.
                if ((existingId == null || existingId.Length == 0) && !string.IsNullOrWhiteSpace(installId))
                {
                    await storage.SetSecretAsync("install_id.v1", Encoding.UTF8.GetBytes(installId), ct).ConfigureAwait(false);
                }
                // This reads back whatever is stored, so a seeded id and a pre-existing id take
                // the same path.
                manager.InstallId = await BravelyInstallMetrics.GetOrCreateInstallIdAsync(storage, ct).ConfigureAwait(false);
                var observer = new BravelyAccountObserver(manager, storage);
                try
                {
                    // A failed restore keeps the storage-backed observer; the app only starts
                    // signed out.
                    await manager.RestoreAsync(ct).ConfigureAwait(false);
                }
                catch (Exception restoreEx)
                {
                    Log.Warn("auth", "Bravely Account restore failed; continuing signed out", restoreEx);
                }
                return observer;
            }
            catch (Exception ex)
            {
                Log.Error("auth", "Bravely Account facade init failed; using in-memory fallback", ex);
                // Nothing is persisted here, so an id generated on this path is not kept across
                // launches.
                var manager = new BravelyAccountManager(config);
                if (!string.IsNullOrWhiteSpace(installId))
                {
                    manager.InstallId = installId;
                }
                return new BravelyAccountObserver(manager, null);
            }
        }

        private static void OnManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
        }

        private static void OnDeprecationNoticeReceived(object? sender, LibVersionPolicy policy)
        {
        }

        private static string AppVersionString()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        public async Task<IReadOnlyList<string>> GetAccountEntitlementsAsync(CancellationToken ct = default)
        {
            try
            {
                var snapshot = await _manager.GetAccountEntitlementsAsync(ct).ConfigureAwait(false);
                return snapshot.ActiveEntitlements;
            }
            catch (Exception ex)
            {
                Log.Warn("commerce", "Account entitlement refresh failed; returning empty account-wide snapshot", ex);
                // An empty list is treated as having no entitlements, not as an error, so callers
                // cannot tell a failure from an account with none.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Account-wide entitlements minus this app's own SKU and the shared premium SKU.
        /// </summary>
        public static IReadOnlyList<string> CrossAppEntitlements(IReadOnlyList<string> accountEntitlements)
        {
            var list = new List<string>();
            foreach (var s in accountEntitlements)
            {
                // Comparison ignores case, so "TerminalTags_Pro" is dropped too. Order and
                // duplicates of the remaining entries are preserved.
                if (string.Equals(s, "terminaltags_pro", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(s, "bravely_premium", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(s);
            }
            return list;
        }

        public async ValueTask DisposeAsync()
        {
            // Handlers are detached before disposing the manager so no late event reaches this
            // instance.
            _manager.PropertyChanged -= OnManagerPropertyChanged;
            _manager.DeprecationNoticeReceived -= OnDeprecationNoticeReceived;
            await _manager.DisposeAsync().ConfigureAwait(false);
        }
    }
}
