/*
 * Publishes the app as a status-area tray item on the session D-Bus. It serves a
 * StatusNotifierItem object and a dbusmenu object through two method handlers, each wrapped in an
 * activity tracker. StartAsync connects, installs the handlers, watches owner changes of the
 * watcher's bus name, and registers at once if the watcher already has an owner. Later owner
 * changes lead to a debounced re-registration through the same gated path, which retries once.
 * Menu contents come from MenuProvider on every layout request, and NotifyMenuChanged debounces
 * LayoutUpdated signals that carry a bumped revision. Dispose sets the quitting flag that the
 * raise, register and emit paths check, waits a bounded time for the bus to go quiet, then closes
 * the connection and clears subscribers.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;
using Tmds.DBus.Protocol;
using BravelyAccount.Diagnostics;
using TerminalTags.Diagnostics;

namespace TerminalTags.Platform.Linux;

/// <summary>
/// StatusNotifierItem over D-Bus via <c>Tmds.DBus.Protocol</c>. Registers <c>/StatusNotifierItem</c> + <c>/MenuBar</c>
/// (dbusmenu) on the session bus; the dbusmenu is served live from a provider the window supplies.
/// <para>Registration is safe across late hosts: watches <c>NameOwnerChanged</c> for the watcher name and
/// re-registers when it (re)appears, retrying once on failure.</para>
/// </summary>
public sealed class TrayController : IDisposable
{
    /// <summary>
    /// Bus name, object path and interface of the watcher. The service name is also the Arg0 filter
    /// for NameOwnerChanged and the argument of GetNameOwner.
    /// </summary>
    private const string SniWatcherService = "org.kde.StatusNotifierWatcher";
    private const string SniWatcherPath = "/StatusNotifierWatcher";
    private const string SniWatcherIface = "org.kde.StatusNotifierWatcher";
    /// <summary>
    /// Interface and object path answered by SniItemHandler. Registration sends only the unique bus
    /// name, so hosts find the item at this path.
    /// </summary>
    private const string SniItemIface = "org.kde.StatusNotifierItem";
    private const string SniItemPath = "/StatusNotifierItem";
    /// <summary>
    /// The Menu property hands this path to hosts, and DbusMenuHandler serves it.
    /// </summary>
    private const string MenuIface = "com.canonical.dbusmenu";
    private const string MenuPath = "/MenuBar";
    /// <summary>
    /// The Get and GetAll calls on this interface are answered from WritePropertyVariant.
    /// </summary>
    private const string PropsIface = "org.freedesktop.DBus.Properties";
    /// <summary>
    /// The bus daemon itself, used for GetNameOwner and as the sender of NameOwnerChanged.
    /// </summary>
    private const string DBusService = "org.freedesktop.DBus";
    private const string DBusPath = "/org/freedesktop/DBus";
    private const string DBusIface = "org.freedesktop.DBus";
    // A 300 ms bus-silence window with a 1000 ms drain cap defines "quiet" for the dispose drain.
    internal const int QuietWindowMs = 300;
    /// <summary>
    /// Hard cap on the whole drain wait. Under continuous traffic, Dispose stops waiting after
    /// about 1000 ms.
    /// </summary>
    internal const int DrainCapMs = 1000;
    /// <summary>
    /// Sleep between drain checks, which allows about 40 checks within the cap.
    /// </summary>
    private const int DrainPollMs = 25;
    /// <summary>
    /// Owner changes at t=0 and t=100 ms produce only one registration, by the second task at about
    /// t=500 ms.
    /// </summary>
    internal const int ReRegisterDebounceMs = 400;

    /// <summary>
    /// Set only after ConnectAsync succeeds. While it is null, registration, menu notification and
    /// the drain wait are all skipped.
    /// </summary>
    private Connection? _connection;
    private IDisposable? _ownerWatch;
    /// <summary>
    /// Sent as the item identifier in RegisterStatusNotifierItem. It stays empty if the connection
    /// reports no unique name.
    /// </summary>
    private string _uniqueName = string.Empty;
    /// <summary>
    /// One permit, so the startup and watcher-appeared registrations never send at the same time.
    /// </summary>
    private readonly SemaphoreSlim _registerGate = new(1, 1);
    /// <summary>
    /// Dispose also increments it, so any pending re-registration task finds a stale epoch and
    /// returns.
    /// </summary>
    private int _registerEpoch; // debounce token for watcher-appearance re-registration
    private int _registeredFired; // Registered event fires once per process (first successful registration wins)
    /// <summary>
    /// Holds Environment.TickCount64 milliseconds. It is written by Touch and compared against
    /// QuietWindowMs in the drain loop.
    /// </summary>
    private long _lastBusActivityTicks; // drain gate: any traffic on our connection resets the quiet window
    private int _inFlightHandlerCalls; // >0 while our own handler methods are still running
    /// <summary>
    /// Thread-static, so each thread counts only its own handler nesting, and Dispose reads the
    /// value of the thread that calls it.
    /// </summary>
    [ThreadStatic]
    private static int _handlerDepth; // >0 while ON an IMethodHandler callstack, our own reply traffic must not block our own drain
    /// <summary>
    /// Volatile so background tasks and handler threads see the flag as soon as Dispose sets it. It
    /// is written only under _signalGate.
    /// </summary>
    private volatile bool _quitting;
    /// <summary>
    /// Makes a repeated Dispose call return immediately.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// These events are raised directly from D-Bus handler callbacks through the Raise methods.
    /// Nothing here moves them onto a UI context.
    /// </summary>
    public event EventHandler? OpenRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? QuitRequested;
    /// <summary>
    /// Raised for both Activate and SecondaryActivate from the host.
    /// </summary>
    public event EventHandler? ActivateRequested;
    /// <summary>Fires once, after the first successful registration with the watcher.</summary>
    public event EventHandler? Registered;
    /// <summary>Supplies the dbusmenu contents with fresh state each menu request; null => minimal fallback menu.</summary>
    internal Func<IReadOnlyList<TrayMenuItem>>? MenuProvider { get; set; }

    /// <summary>
    /// Fire-and-forget. StartAsync catches and logs every exception, so the discarded task does not
    /// fault.
    /// </summary>
    public void Start()
    {
        // Must not block UI startup: D-Bus connect + match rule + watcher round-trips all resume after an await.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            // Null or empty when no session bus address is available. In that case the tray is
            // skipped entirely.
            var address = Address.Session;
            if (string.IsNullOrEmpty(address))
            {
                DiagnosticLogBuffer.Shared.Add("info", "tray", "No D-Bus session bus; tray icon unavailable (app stays resident via its window).");
                return;
            }
            var connection = new Connection(address);
            await connection.ConnectAsync().ConfigureAwait(false);
            // Published only after the connect succeeds, so other paths never see a half-open
            // connection.
            _connection = connection;
            _uniqueName = connection.UniqueName ?? string.Empty;
            // Starts the quiet window, so a Dispose right after startup still waits out
            // QuietWindowMs.
            Touch();
            // Discarded task whose only job is to log a drop or close of the connection.
            _ = LogDisconnectAsync(connection);

            // Decoded once here and reused for every IconPixmap reply.
            var icon = LoadIconArgb();
            // Both handlers are wrapped, so every inbound call counts toward the drain gate and
            // resets the quiet window.
            connection.AddMethodHandler(new ActivityTrackingHandler(this, new SniItemHandler(this, icon)));
            connection.AddMethodHandler(new ActivityTrackingHandler(this, new DbusMenuHandler(this)));

            // Watch the watcher name's owner so the item re-registers when a host (re)appears.
            _ownerWatch = await connection.AddMatchAsync<string>(
                new MatchRule
                {
                    Type = MessageType.Signal,
                    Sender = DBusService,
                    Path = DBusPath,
                    Interface = DBusIface,
                    Member = "NameOwnerChanged",
                    Arg0 = SniWatcherService,
                },
                (Message message, object? _) =>
                {
                    // The NameOwnerChanged body is (sss): name, old owner, new owner. Only the new
                    // owner is passed on, and an empty value means the name was released.
                    var reader = message.GetBodyReader();
                    reader.ReadString(); // name
                    reader.ReadString(); // oldOwner
                    return reader.ReadString(); // newOwner
                },
                (exception, newOwner, _, _) =>
                {
                    // Match errors and any signal arriving after Dispose are dropped.
                    if (exception is not null || _quitting) return;
                    OnWatcherOwnerChanged(newOwner);
                },
                emitOnCapturedContext: false).ConfigureAwait(false);

            // Register only once a watcher owns its bus name; otherwise register when
            // NameOwnerChanged signals one appearing.
            var owner = await GetWatcherOwnerAsync(connection).ConfigureAwait(false);
            // The match rule is added before this owner query, so a watcher that appears in
            // between is still caught by the signal.
            if (!string.IsNullOrEmpty(owner))
            {
                await RegisterWithWatcherAsync("startup").ConfigureAwait(false);
            }
            else
            {
                DiagnosticLogBuffer.Shared.Add("info", "tray", "No status-area host on the bus; app stays resident via its window until one appears.");
            }
        }
        catch (Exception ex)
        {
            // This catch covers connect, handler setup, the match rule and startup registration.
            // There is no retry after a failure here.
            DiagnosticLogBuffer.Shared.Add("warn", "tray", "Tray registration failed; app stays resident via its window.", ex);
        }
    }

    /// <summary>
    /// Any error, including the bus error returned for a name with no owner, is mapped to null.
    /// </summary>
    private static async Task<string?> GetWatcherOwnerAsync(Connection connection)
    {
        MessageBuffer CreateGetNameOwnerMessage()
        {
            using var w = connection.GetMessageWriter();
            // Signature "s": a single string argument naming the watcher service.
            w.WriteMethodCallHeader(DBusService, DBusPath, DBusIface, "GetNameOwner", "s");
            w.WriteString(SniWatcherService);
            return w.CreateMessage();
        }

        try
        {
            // Returns the unique connection name of the current owner.
            return await connection.CallMethodAsync(
                CreateGetNameOwnerMessage(),
                static (Message m, object? _) => m.GetBodyReader().ReadString())
                .ConfigureAwait(false);
        }
        catch
        {
            return null; // name has no owner
        }
    }

    private void OnWatcherOwnerChanged(string? newOwner)
    {
        // An empty new owner means the watcher released its name, so no registration is attempted.
        if (string.IsNullOrEmpty(newOwner))
        {
            DiagnosticLogBuffer.Shared.Add("info", "tray", "Status-area host left the bus; icon dormant until a new one appears.");
            return;
        }
        // Host replaced: debounce so a vanish+reappear sequence collapses to one registration on the final owner.
        var epoch = Interlocked.Increment(ref _registerEpoch);
        // Detached task. Every failure inside it is swallowed, and RegisterWithWatcherAsync logs
        // its own failures.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ReRegisterDebounceMs).ConfigureAwait(false);
                // Dispose increments the epoch, so this check also stops tasks still pending at
                // teardown.
                if (_quitting || Volatile.Read(ref _registerEpoch) != epoch) return;
                await RegisterWithWatcherAsync("watcher-appeared").ConfigureAwait(false);
            }
            catch { }
        });
    }

    /// <summary>
    /// Registers the item's unique name with the watcher, making at most two attempts under
    /// _registerGate.
    /// </summary>
    private async Task RegisterWithWatcherAsync(string reason)
    {
        var connection = _connection;
        // The connection is copied once, so the message builder and the calls below all use the
        // same instance.
        if (connection is null || _quitting) return;

        // A new message is built for each attempt, reading _uniqueName at that moment.
        MessageBuffer CreateRegisterMessage()
        {
            using var w = connection.GetMessageWriter();
            w.WriteMethodCallHeader(SniWatcherService, SniWatcherPath, SniWatcherIface, "RegisterStatusNotifierItem", "s");
            w.WriteString(_uniqueName);
            return w.CreateMessage();
        }

        // Waiting callers queue here. A caller that enters after Dispose returns at the quitting
        // check without sending.
        await _registerGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // If attempt 1 fails, the code waits 750 ms and tries again. If attempt 2 fails, the
            // failure is logged and the loop ends without throwing.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                // Checked before each attempt, including the one after the retry delay.
                if (_quitting) return;
                try
                {
                    await connection.CallMethodAsync(CreateRegisterMessage()).ConfigureAwait(false);
                    Touch();
                    DiagnosticLogBuffer.Shared.Add("info", "tray", $"StatusNotifierItem registered ({reason}).");
                    // Exchange returns the previous value, so only the first 0→1 change raises
                    // Registered. Later re-registrations are only logged.
                    if (Interlocked.Exchange(ref _registeredFired, 1) == 0) Registered?.Invoke(this, EventArgs.Empty);
                    return;
                }
                catch (Exception) when (attempt == 1 && !_quitting)
                {
                    // The watcher can own the name a beat before exporting the interface; one short retry.
                    await Task.Delay(750).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Reached when the second attempt fails, or when the first attempt fails after
                    // quitting has begun.
                    DiagnosticLogBuffer.Shared.Add("warn", "tray", $"Tray registration failed ({reason}); icon dormant until a watcher accepts us.", ex);
                }
            }
        }
        finally
        {
            // Runs on every exit, including the early returns inside the loop.
            _registerGate.Release();
        }
    }

    /// <summary>Any traffic that passes our dispatch, in or out — what the drain gate waits on.</summary>
    private void Touch()
    {
        // TickCount64 is monotonic, so clock changes cannot shrink or stretch the quiet window.
        Volatile.Write(ref _lastBusActivityTicks, Environment.TickCount64);
    }

    private static async Task LogDisconnectAsync(Connection connection)
    {
        // Without this, the connection dying would be invisible — the tray would just disappear.
        try
        {
            // Completes when the connection ends. A null exception means an orderly close.
            var ex = await connection.DisconnectedAsync().ConfigureAwait(false);
            if (ex is not null)
            {
                var at = ex.StackTrace?.Split('\n');
                // Keeps the first four stack lines, trimmed and joined with " | ". For example,
                // "at A" and "at B" become "at A | at B".
                var head = at is { Length: > 0 } ? string.Join(" | ", at.Take(4).Select(s => s.Trim())) : "<no stack>";
                DiagnosticLogBuffer.Shared.Add("warn", "tray", $"Tray D-Bus connection dropped: {ex.GetType().Name}: {ex.Message} @@ {head}", ex);
            }
            else DiagnosticLogBuffer.Shared.Add("info", "tray", "Tray D-Bus connection closed.");
        }
        catch { }
    }

    /// <summary>
    /// Handlers and menu actions call these. Once Dispose has begun, they are suppressed.
    /// </summary>
    internal void RaiseOpen() { if (!_quitting) OpenRequested?.Invoke(this, EventArgs.Empty); }
    internal void RaiseSettings() { if (!_quitting) SettingsRequested?.Invoke(this, EventArgs.Empty); }
    internal void RaiseQuit() { if (!_quitting) QuitRequested?.Invoke(this, EventArgs.Empty); }
    internal void RaiseActivate() { if (!_quitting) ActivateRequested?.Invoke(this, EventArgs.Empty); }

    /// <summary>
    /// Read by GetLayout. It starts at 1 and only EmitLayoutUpdated increments it.
    /// </summary>
    internal int CurrentMenuRevision => Volatile.Read(ref _menuRevision);

    private int _menuRevision = 1;

    /// <summary>
    /// Returns width, height and row-major ARGB bytes, or a 1×1 fallback if the resource is
    /// missing, cannot be decoded or throws.
    /// </summary>
    private static (int Width, int Height, byte[] Argb) LoadIconArgb()
    {
        // SNI IconPixmap wants ARGB32 in ARGB byte order; the asset is PNG, decode and reorder.
        try
        {
            // A null stream, meaning the resource is not found, falls through to the fallback.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TerminalTags.Assets.terminaltags-icon-256.png");
            if (stream is not null)
            {
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                // SKBitmap.Decode returns null for data it cannot decode, which also leads to the
                // fallback.
                using var bitmap = SKBitmap.Decode(memory.ToArray());
                if (bitmap is not null)
                {
                    // Four bytes per pixel. A 256×256 image gives 262,144 bytes.
                    var arr = new byte[bitmap.Width * bitmap.Height * 4];
                    var i = 0;
                    for (var y = 0; y < bitmap.Height; y++)
                    {
                        for (var x = 0; x < bitmap.Width; x++)
                        {
                            // Reads pixel by pixel and writes A, R, G, B in that order, which is
                            // the byte order IconPixmap expects.
                            var c = bitmap.GetPixel(x, y);
                            arr[i++] = c.Alpha;
                            arr[i++] = c.Red;
                            arr[i++] = c.Green;
                            arr[i++] = c.Blue;
                        }
                    }
                    return (bitmap.Width, bitmap.Height, arr);
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "tray", "Tray icon decode failed; using generic icon.", ex);
        }
        // The fallback is a single pixel with every channel zero, so it is fully transparent.
        return (1, 1, new byte[4]);
    }

    // Dispose runs at teardown: drain pending traffic, close the bus, then drop the event subscribers.
    public void Dispose()
    {
        // Runs the teardown steps in order: quit flag, epoch invalidation, bounded drain, then
        // closing and unsubscribing.
        if (_disposed) return;
        _disposed = true;
        // Taken under _signalGate, so an EmitLayoutUpdated that already holds the lock finishes
        // its send first, and any later one sees the flag.
        lock (_signalGate) _quitting = true;
        // Invalidates pending debounce tasks for re-registration and for menu changes.
        Interlocked.Increment(ref _registerEpoch);
        Interlocked.Increment(ref _menuChangeEpoch);
        try
        {
            // Drain gate: wait (bounded by DrainCapMs) via short polls until no handler call is in flight and no
            // bus traffic touched our connection for QuietWindowMs. Skipped when disposing from inside one of our
            // own method handlers, where the quiet condition cannot hold.
            if (_connection is not null && _handlerDepth == 0)
            {
                // Example: last touch 100 ms ago and nothing in flight. The loop needs 200 ms more
                // of quiet, which is eight 25 ms sleeps.
                var drainStart = Environment.TickCount64;
                while (Environment.TickCount64 - drainStart < DrainCapMs)
                {
                    // Both conditions must hold at the same check: no handler running and at least
                    // QuietWindowMs since the last touch.
                    if (Volatile.Read(ref _inFlightHandlerCalls) == 0
                        && Environment.TickCount64 - Volatile.Read(ref _lastBusActivityTicks) >= QuietWindowMs)
                        break;
                    Thread.Sleep(DrainPollMs);
                }
            }
        }
        catch { }
        // The match is disposed before the connection, and each step is guarded separately so one
        // failure does not skip the next.
        try { _ownerWatch?.Dispose(); } catch { }
        try { _connection?.Dispose(); } catch { }
        // Subscribers are cleared only after the connection closes, so no late handler invokes the
        // app.
        OpenRequested = null;
        SettingsRequested = null;
        QuitRequested = null;
        ActivateRequested = null;
        Registered = null;
    }

    /// <summary>Handler wrapper that records inbound activity and brackets in-flight handler calls for the
    /// dispose drain.</summary>
    private sealed class ActivityTrackingHandler : IMethodHandler
    {
        private readonly TrayController _owner;
        private readonly IMethodHandler _inner;
        public ActivityTrackingHandler(TrayController owner, IMethodHandler inner)
        {
            _owner = owner;
            _inner = inner;
        }
        public string Path => _inner.Path;
        /// <summary>
        /// Passes the inner handler's preference through unchanged, so wrapping does not change how
        /// it is dispatched.
        /// </summary>
        public bool RunMethodHandlerSynchronously(Message message) => _inner.RunMethodHandlerSynchronously(message);
        /// <summary>
        /// Increments the in-flight count before the inner call and decrements it in finally. It
        /// touches on both entry and exit, so a request arriving and its reply completing each
        /// reset the quiet window.
        /// </summary>
        public async ValueTask HandleMethodAsync(MethodContext context)
        {
            // Both inner handlers return completed tasks, so this increment and the decrement in
            // finally run on the same thread.
            _handlerDepth++;
            Interlocked.Increment(ref _owner._inFlightHandlerCalls);
            _owner.Touch();
            try { await _inner.HandleMethodAsync(context).ConfigureAwait(false); }
            finally
            {
                _owner.Touch();
                Interlocked.Decrement(ref _owner._inFlightHandlerCalls);
                _handlerDepth--;
            }
        }
    }

    private sealed class SniItemHandler : IMethodHandler
    {
        private readonly TrayController _owner;
        private readonly (int Width, int Height, byte[] Argb) _icon;

        public SniItemHandler(TrayController owner, (int, int, byte[]) icon)
        {
            _owner = owner;
            _icon = icon;
        }

        public string Path => SniItemPath;
        /// <summary>
        /// Returns true for every message, asking the library to run the handler inline instead of
        /// scheduling it.
        /// </summary>
        public bool RunMethodHandlerSynchronously(Message message) => true;

        // A handler exception is logged and answered with a D-Bus error, so the whole body is guarded.
        public ValueTask HandleMethodAsync(MethodContext context)
        {
            // HandleMethodCore runs synchronously, so any exception it throws surfaces here.
            try { return HandleMethodCore(context); }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "tray", $"SNI item handler failed ({context.Request.MemberAsString}): {ex.GetType().Name}: {ex.Message} @ {ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}", ex);
                // The error reply is best effort, and a failure while sending it is ignored.
                try { context.ReplyError("org.freedesktop.DBus.Error.Failed", "internal error"); } catch { }
                return ValueTask.CompletedTask;
            }
        }

        private ValueTask HandleMethodCore(MethodContext context)
        {
            var message = context.Request;
            var iface = message.InterfaceAsString;
            var member = message.MemberAsString;

            // The Get body is (ss). The interface argument is skipped, so every interface gets the
            // same property values.
            if (iface == PropsIface && member == "Get")
            {
                var reader = message.GetBodyReader();
                reader.ReadString(); // interface
                var prop = reader.ReadString();
                ReplyProperty(context, prop);
                return ValueTask.CompletedTask;
            }

            // GetAll also ignores its interface argument.
            if (iface == PropsIface && member == "GetAll")
            {
                ReplyAllProperties(context);
                return ValueTask.CompletedTask;
            }

            // The x and y arguments are not read, and both activation methods raise the same
            // event.
            if (iface == SniItemIface && (member == "Activate" || member == "SecondaryActivate"))
            {
                _owner.RaiseActivate();
                // Sends an empty-signature reply, unless the caller marked the call as needing no
                // reply.
                Reply(context, string.Empty);
                return ValueTask.CompletedTask;
            }

            // Hosts call Scroll (int32 delta, string orientation) when the pointer scrolls across the icon;
            // acknowledge it.
            if (iface == SniItemIface && member == "Scroll")
            {
                Reply(context, string.Empty);
                return ValueTask.CompletedTask;
            }

            // Ack ContextMenu and take no action (the dbusmenu carries the secondary actions).
            if (iface == SniItemIface && member == "ContextMenu")
            {
                Reply(context, string.Empty);
                return ValueTask.CompletedTask;
            }

            // Matched on the member name alone, so Introspect on any interface at this path gets
            // the same XML.
            if (member == "Introspect")
            {
                context.ReplyIntrospectXml([SniIntrospectXmlBytes]);
                return ValueTask.CompletedTask;
            }

            // Names the unmatched call as interface.member in the error text.
            context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", $"{iface}.{member}");
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// An unknown property name still gets a reply: the default case writes an empty string
        /// variant.
        /// </summary>
        private void ReplyProperty(MethodContext context, string prop)
        {
            var w = context.CreateReplyWriter("v");
            try
            {
                WritePropertyVariant(ref w, prop);
                context.Reply(w.CreateMessage());
            }
            finally { w.Dispose(); }
        }

        /// <summary>
        /// Always returns the same eight entries in a fixed order.
        /// </summary>
        private void ReplyAllProperties(MethodContext context)
        {
            var w = context.CreateReplyWriter("a{sv}");
            try
            {
                var dictEntries = w.WriteDictionaryStart();
                // Uses the same writer as Get, so the two calls report identical values.
                foreach (var prop in new[] { "Category", "Id", "Title", "Status", "IconName", "IconPixmap", "Menu", "ItemIsMenu" })
                {
                    w.WriteDictionaryEntryStart();
                    w.WriteString(prop);
                    WritePropertyVariant(ref w, prop);
                }
                w.WriteDictionaryEnd(dictEntries);
                context.Reply(w.CreateMessage());
            }
            finally { w.Dispose(); }
        }

        // Each case writes one complete `v` value.
        private void WritePropertyVariant(ref MessageWriter w, string prop)
        {
            switch (prop)
            {
                case "Category": w.WriteVariantString("ApplicationStatus"); break;
                case "Id": w.WriteVariantString("dev.example.terminaltags"); break;
                case "Title": w.WriteVariantString("Terminal Tags"); break;
                case "Status": w.WriteVariantString("Active"); break;
                // With the icon name empty, IconPixmap is the only icon source offered.
                case "IconName": w.WriteVariantString(string.Empty); break;
                // An object path variant pointing hosts at the menu that DbusMenuHandler serves.
                case "Menu": w.WriteVariantObjectPath(MenuPath); break;
                // False, so a primary click is reported as Activate instead of opening the menu.
                case "ItemIsMenu": w.WriteVariantBool(false); break;
                case "IconPixmap": WriteIconPixmapVariant(ref w); break;
                default: w.WriteVariantString(string.Empty); break;
            }
        }

        /// <summary>
        /// Writes a variant of signature a(iiay) holding a single struct: width, height and the
        /// ARGB bytes.
        /// </summary>
        private void WriteIconPixmapVariant(ref MessageWriter w)
        {
            w.WriteSignature("a(iiay)");
            var outer = w.WriteArrayStart(DBusType.Struct);
            w.WriteStructureStart();
            w.WriteInt32(_icon.Width);
            w.WriteInt32(_icon.Height);
            w.WriteArray(_icon.Argb);
            w.WriteArrayEnd(outer);
        }

        /// <summary>
        /// Sends an empty reply of the given signature. It does nothing when the caller flagged the
        /// call as needing no reply.
        /// </summary>
        private static void Reply(MethodContext context, string signature)
        {
            if (context.NoReplyExpected) return;
            using var w = context.CreateReplyWriter(signature);
            context.Reply(w.CreateMessage());
        }

        /// <summary>
        /// Encoded once, when the type is initialised, and shared by every Introspect reply.
        /// </summary>
        private static ReadOnlyMemory<byte> SniIntrospectXmlBytes { get; } = Encoding.UTF8.GetBytes(
            "<interface name=\"org.kde.StatusNotifierItem\"><method name=\"Activate\"><arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/></method><method name=\"SecondaryActivate\"><arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/></method><property name=\"Category\" type=\"s\" access=\"read\"/><property name=\"Id\" type=\"s\" access=\"read\"/><property name=\"Title\" type=\"s\" access=\"read\"/><property name=\"Status\" type=\"s\" access=\"read\"/><property name=\"IconPixmap\" type=\"a(iiay)\" access=\"read\"/><property name=\"Menu\" type=\"o\" access=\"read\"/></interface>");
    }

    /// <summary>
    /// Serves a flat menu in which every provider item is a direct child of root id 0.
    /// </summary>
    private sealed class DbusMenuHandler : IMethodHandler
    {
        private readonly TrayController _owner;
        // id → item from the last snapshot; GetProperty and Event look items up here.
        private Dictionary<int, TrayMenuItem> _lastById = [];

        public DbusMenuHandler(TrayController owner) => _owner = owner;
        public string Path => MenuPath;
        public bool RunMethodHandlerSynchronously(Message message) => true;

        /// <summary>
        /// Dispatches on the member name alone. Any exception becomes a logged D-Bus error reply,
        /// and the returned task is always already complete.
        /// </summary>
        public ValueTask HandleMethodAsync(MethodContext context)
        {
            try
            {
                var member = context.Request.MemberAsString;
                switch (member)
                {
                    case "GetLayout":
                        ReplyLayout(context);
                        break;
                    case "Event":
                        HandleEvent(context);
                        break;
                    case "EventGroup":
                        HandleEventGroup(context);
                        break;
                    case "AboutToShow":
                        ReplyAboutToShow(context);
                        break;
                    case "GetGroupProperties":
                        ReplyGroupProperties(context);
                        break;
                    case "GetProperty":
                        ReplyItemProperty(context);
                        break;
                    case "Introspect":
                        context.ReplyIntrospectXml([MenuIntrospectXmlBytes]);
                        break;
                    default:
                        context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", member);
                        break;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "tray", $"dbusmenu handler failed ({context.Request.MemberAsString}): {ex.GetType().Name}: {ex.Message}", ex);
                try { context.ReplyError("org.freedesktop.DBus.Error.Failed", "internal error"); } catch { }
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>Resolves the provider snapshot and refreshes the id→item map; a missing, throwing or empty
        /// provider yields the minimal fallback menu so every path answers.</summary>
        private IReadOnlyList<TrayMenuItem> SnapshotItems()
        {
            // Stays null when there is no provider or when it throws. Both cases fall through to
            // the fallback below.
            IReadOnlyList<TrayMenuItem>? items = null;
            var provider = _owner.MenuProvider;
            if (provider is not null)
            {
                try { items = provider(); }
                catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "tray", "Tray menu provider threw; using minimal menu.", ex); }
            }
            // The fallback uses fixed ids 1 to 3, wired to the open, settings and quit raise
            // methods.
            if (items is null || items.Count == 0) items =
            [
                TrayMenuItem.ActionItem(1, "Open Terminal Tags", _owner.RaiseOpen),
                TrayMenuItem.ActionItem(2, "Settings…", _owner.RaiseSettings),
                TrayMenuItem.ActionItem(3, "Quit", _owner.RaiseQuit),
            ];
            // Duplicate ids keep the later item. A new map replaces the old one whole, so readers
            // never see it half-filled.
            var byId = new Dictionary<int, TrayMenuItem>(items.Count);
            foreach (var item in items) byId[item.Id] = item;
            _lastById = byId;
            return items;
        }

        /// <summary>
        /// Reads only the parent id from the request. The depth and property-name arguments are
        /// ignored.
        /// </summary>
        private void ReplyLayout(MethodContext context)
        {
            var parentId = 0;
            // If the body cannot be read, parentId stays 0 and the full root layout is returned.
            try { parentId = context.Request.GetBodyReader().ReadInt32(); } catch { }
            // The revision is read before the snapshot. It changes only when LayoutUpdated is
            // emitted.
            var rev = (uint)_owner.CurrentMenuRevision;
            var items = SnapshotItems();

            // The revision is bumped via NotifyMenuChanged (LayoutUpdated), not here.
            var w = context.CreateReplyWriter("u(ia{sv}av)");
            try
            {
                w.WriteUInt32(rev);
                // Example: the provider returns ids 1, 2 and 3. The reply is root 0 with
                // "children-display" and three variant children, each (id, props, []).
                if (parentId == 0)
                {
                    w.WriteStructureStart(); // root (i ia{sv} av)
                    w.WriteInt32(0);
                    var props = w.WriteDictionaryStart();
                    WriteStrProp(ref w, "children-display", "submenu");
                    w.WriteDictionaryEnd(props);
                    // Each child is written as its own variant, first stamping the signature
                    // (ia{sv}av).
                    var children = w.WriteArrayStart(DBusType.Variant);
                    foreach (var item in items)
                    {
                        w.WriteSignature("(ia{sv}av)");
                        WriteMenuNode(ref w, item);
                    }
                    w.WriteArrayEnd(children);
                }
                else
                {
                    // Host requests a single node: return its properties with no children.
                    TrayMenuItem? target = null;
                    // A linear search through the fresh snapshot.
                    foreach (var item in items)
                    {
                        if (item.Id == parentId) { target = item; break; }
                    }
                    w.WriteStructureStart();
                    w.WriteInt32(parentId);
                    // An unknown parent id gets an empty property dictionary and no children, not
                    // an error.
                    if (target is not null) WriteItemProps(ref w, target);
                    else { var props = w.WriteDictionaryStart(); w.WriteDictionaryEnd(props); }
                    var children = w.WriteArrayStart(DBusType.Variant);
                    w.WriteArrayEnd(children);
                }
                context.Reply(w.CreateMessage());
            }
            finally { w.Dispose(); }
        }

        /// <summary>
        /// Ignores the requested ids and property names and returns every item of a fresh snapshot
        /// with all its properties.
        /// </summary>
        private void ReplyGroupProperties(MethodContext context)
        {
            var items = SnapshotItems();
            var w = context.CreateReplyWriter("a(ia{sv})");
            try
            {
                var result = w.WriteArrayStart(DBusType.Struct);
                foreach (var item in items)
                {
                    w.WriteStructureStart();
                    w.WriteInt32(item.Id);
                    WriteItemProps(ref w, item);
                }
                w.WriteArrayEnd(result);
                context.Reply(w.CreateMessage());
            }
            finally { w.Dispose(); }
        }

        private void ReplyItemProperty(MethodContext context)
        {
            // If the body cannot be read, these defaults stay: id −1 matches no item, and the
            // empty name falls to the default case.
            int id = -1; string name = string.Empty;
            try
            {
                var reader = context.Request.GetBodyReader();
                id = reader.ReadInt32();
                name = reader.ReadString();
            }
            catch { }
            // No layout requested yet: take a snapshot first.
            if (_lastById.Count == 0) SnapshotItems();
            // A missing id leaves item null, and every case below handles a null item.
            _lastById.TryGetValue(id, out var item);
            var w = context.CreateReplyWriter("v");
            try
            {
                switch (name)
                {
                    case "label": w.WriteVariantString(item is null || item.Kind == TrayMenuItemKind.Separator ? string.Empty : item.Label); break;
                    case "type": w.WriteVariantString(item?.Kind == TrayMenuItemKind.Separator ? "separator" : "standard"); break;
                    // True only for Action items. Null items and every other kind report false.
                    case "enabled": w.WriteVariantBool(item?.Kind == TrayMenuItemKind.Action); break;
                    case "visible": w.WriteVariantBool(true); break;
                    case "icon-data":
                        var png = item?.IconPng;
                        // An icon is written as an ay variant. Without one, an empty string
                        // variant is written.
                        if (png is { Length: > 0 }) { w.WriteSignature("ay"); w.WriteArray(png); }
                        else w.WriteVariantString(string.Empty);
                        break;
                    default: w.WriteVariantString(string.Empty); break; // unknown name → benign empty
                }
                context.Reply(w.CreateMessage());
            }
            finally { w.Dispose(); }
        }

        /// <summary>
        /// Reads only id and event id from the (isvu) body, and ignores any event other than
        /// "clicked".
        /// </summary>
        private void HandleEvent(MethodContext context)
        {
            try
            {
                var reader = context.Request.GetBodyReader();
                var id = reader.ReadInt32();
                if (reader.ReadString() == "clicked") DispatchClick(id);
            }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "tray", "Menu event parse failed.", ex); }
            // The reply is sent even when parsing failed, so the host's call always completes.
            ReplyEmpty(context, "Event");
        }

        private void HandleEventGroup(MethodContext context)
        {
            try
            {
                // Body is a(isvu): one (id, eventId, data, timestamp) struct per event.
                var reader = context.Request.GetBodyReader();
                var events = reader.ReadArrayStart(DBusType.Struct);
                while (reader.HasNext(events))
                {
                    // D-Bus structs align to 8 bytes, so each element must be aligned before its
                    // first field is read.
                    reader.AlignStruct();
                    var id = reader.ReadInt32();
                    var eventId = reader.ReadString();
                    // Data and timestamp are read only to move the reader on to the next struct.
                    reader.ReadVariantValue(); // data
                    reader.ReadUInt32(); // timestamp
                    if (eventId == "clicked") DispatchClick(id);
                }
            }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "tray", "Menu event group parse failed.", ex); }
            // The reply is always an empty id-error array, even for ids that match no item.
            if (context.NoReplyExpected) return;
            using var w = context.CreateReplyWriter("ai");
            var idErrors = w.WriteArrayStart(DBusType.Int32);
            w.WriteArrayEnd(idErrors);
            context.Reply(w.CreateMessage());
        }

        /// <summary>
        /// Looks the id up in the most recent snapshot, not in a fresh provider call, taking a
        /// snapshot first only if none exists yet.
        /// </summary>
        private void DispatchClick(int id)
        {
            if (_lastById.Count == 0) SnapshotItems();
            // Runs the action only for Action items that have a delegate, and only before Dispose.
            // Any exception from the action is logged and does not break the reply.
            if (_lastById.TryGetValue(id, out var item) && item.Kind == TrayMenuItemKind.Action && item.Invoke is not null && !_owner._quitting)
            {
                try { item.Invoke(); } catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "tray", "Tray menu action threw.", ex); }
            }
        }

        /// <summary>
        /// Always answers true for any item id.
        /// </summary>
        private static void ReplyAboutToShow(MethodContext context)
        {
            using var w = context.CreateReplyWriter("b");
            w.WriteBool(true); // true → rebuild menu from GetLayout
            context.Reply(w.CreateMessage());
        }

        /// <summary>
        /// Sends an empty-signature reply unless the caller asked for none.
        /// </summary>
        private static void ReplyEmpty(MethodContext context, string member)
        {
            if (context.NoReplyExpected) return;
            using var w = context.CreateReplyWriter(string.Empty);
            context.Reply(w.CreateMessage());
        }

        /// <summary>
        /// Every node is a leaf with an empty children array.
        /// </summary>
        private static void WriteMenuNode(ref MessageWriter w, TrayMenuItem item)
        {
            w.WriteStructureStart();
            w.WriteInt32(item.Id);
            WriteItemProps(ref w, item);
            var children = w.WriteArrayStart(DBusType.Variant);
            w.WriteArrayEnd(children);
        }

        /// <summary>
        /// Separators carry only "type". Other kinds carry label, enabled (true only for Action),
        /// visible and an optional icon.
        /// </summary>
        private static void WriteItemProps(ref MessageWriter w, TrayMenuItem item)
        {
            var props = w.WriteDictionaryStart();
            if (item.Kind == TrayMenuItemKind.Separator)
            {
                WriteStrProp(ref w, "type", "separator");
            }
            else
            {
                WriteStrProp(ref w, "label", item.Label);
                WriteBoolProp(ref w, "enabled", item.Kind == TrayMenuItemKind.Action);
                WriteBoolProp(ref w, "visible", true);
                var png = item.IconPng;
                // The icon-data entry is left out entirely when the PNG is null or empty.
                if (png is { Length: > 0 })
                {
                    w.WriteDictionaryEntryStart();
                    w.WriteString("icon-data");
                    w.WriteSignature("ay");
                    w.WriteArray(png);
                }
            }
            w.WriteDictionaryEnd(props);
        }

        /// <summary>
        /// Writes one dictionary entry with a string key and a string variant value.
        /// </summary>
        private static void WriteStrProp(ref MessageWriter w, string key, string val)
        {
            w.WriteDictionaryEntryStart();
            w.WriteString(key);
            w.WriteVariantString(val);
        }

        /// <summary>
        /// Writes one dictionary entry with a string key and a boolean variant value.
        /// </summary>
        private static void WriteBoolProp(ref MessageWriter w, string key, bool val)
        {
            w.WriteDictionaryEntryStart();
            w.WriteString(key);
            w.WriteVariantBool(val);
        }

        /// <summary>
        /// Encoded once, when the type is initialised, and shared by every dbusmenu Introspect
        /// reply.
        /// </summary>
        private static ReadOnlyMemory<byte> MenuIntrospectXmlBytes { get; } = Encoding.UTF8.GetBytes(
            "<interface name=\"com.canonical.dbusmenu\"><method name=\"GetLayout\"><arg type=\"i\" direction=\"in\"/><arg type=\"i\" direction=\"in\"/><arg type=\"as\" direction=\"in\"/><arg type=\"u\" direction=\"out\"/><arg type=\"(ia{sv}av)\" direction=\"out\"/></method><method name=\"GetGroupProperties\"><arg type=\"ai\" direction=\"in\"/><arg type=\"as\" direction=\"in\"/><arg type=\"a(ia{sv})\" direction=\"out\"/></method><method name=\"GetProperty\"><arg type=\"i\" direction=\"in\"/><arg type=\"s\" direction=\"in\"/><arg type=\"v\" direction=\"out\"/></method><method name=\"Event\"><arg type=\"i\" direction=\"in\"/><arg type=\"s\" direction=\"in\"/><arg type=\"v\" direction=\"in\"/><arg type=\"u\" direction=\"in\"/></method><method name=\"AboutToShow\"><arg type=\"i\" direction=\"in\"/><arg type=\"b\" direction=\"out\"/></method><signal name=\"LayoutUpdated\"><arg type=\"u\"/><arg type=\"i\"/></signal></interface>");
    }

    // Serializes signal writes against Dispose setting the quitting flag.
    private readonly object _signalGate = new();
    // Trailing debounce: only the last LayoutUpdated per burst is emitted.
    internal const int MenuChangedDebounceMs = 250;
    /// <summary>
    /// The debounce token for NotifyMenuChanged. Dispose increments it so pending emissions give
    /// up.
    /// </summary>
    private int _menuChangeEpoch;

    /// <summary>Emits dbusmenu <c>LayoutUpdated(u revision, i parent=0)</c> when the menu model changes;
    /// hosts requery via GetLayout.</summary>
    public void NotifyMenuChanged()
    {
        // Does nothing before the connection exists or after Dispose has begun.
        if (_quitting || _connection is null) return;
        // Example: three calls 100 ms apart take tokens n+1 to n+3. Only the task holding n+3
        // emits, about 250 ms after the last call.
        var token = Interlocked.Increment(ref _menuChangeEpoch);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(MenuChangedDebounceMs).ConfigureAwait(false);
                if (_quitting || Volatile.Read(ref _menuChangeEpoch) != token) return; // superseded — last one wins
                EmitLayoutUpdated();
            }
            catch { }
        });
    }

    /// <summary>
    /// Runs under _signalGate, so Dispose cannot set quitting between the check below and the send.
    /// </summary>
    private void EmitLayoutUpdated()
    {
        lock (_signalGate)
        {
            if (_quitting || _connection is not { } connection) return;
            try
            {
                // Bumped before sending, so a GetLayout that follows the signal reports the same
                // number. For example, revision 1 becomes 2, and both the signal and
                // CurrentMenuRevision carry 2.
                var revision = Interlocked.Increment(ref _menuRevision);
                MessageBuffer BuildSignal()
                {
                    using var w = connection.GetMessageWriter();
                    // A null destination broadcasts the signal. Parent 0 marks the whole menu as
                    // changed.
                    w.WriteSignalHeader(null, MenuPath, MenuIface, "LayoutUpdated", "ui");
                    w.WriteUInt32((uint)revision);
                    w.WriteInt32(0);
                    return w.CreateMessage();
                }
                // Touches only when the send succeeds. A false return leaves the quiet window
                // untouched.
                if (connection.TrySendMessage(BuildSignal())) Touch();
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "tray", "LayoutUpdated emission failed; menu refreshes on next open.", ex);
            }
        }
    }
}
