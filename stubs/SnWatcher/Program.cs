// Stand-in for the desktop's status-area host: owns org.kde.StatusNotifierWatcher on the session bus
// (RegisterStatusNotifierItem, RegisterStatusNotifierHost, RegisteredStatusNotifierItems,
// IsStatusNotifierHostRegistered = true, ProtocolVersion), so the program's tray icon registers.
// It draws nothing; it prints each item that registers or leaves. Run inside the program's session bus:
// dotnet run --project stubs/SnWatcher
using System.Text;
using Tmds.DBus.Protocol;

// Answers the watcher's register calls and property reads from one in-memory list of items, each
// kept as sender plus object path, and signals every item that registers or whose bus name loses
// its owner.
const string Name = "org.kde.StatusNotifierWatcher";
var connection = new Connection(Address.Session ?? throw new InvalidOperationException("No D-Bus session bus (DBUS_SESSION_BUS_ADDRESS)."));
await connection.ConnectAsync();
var watcher = new Watcher(connection);
connection.AddMethodHandler(watcher);

// An item whose bus connection goes away is dropped, as a real watcher does.
await connection.AddMatchAsync<(string Name, string NewOwner)>(
    new MatchRule { Type = MessageType.Signal, Sender = "org.freedesktop.DBus", Interface = "org.freedesktop.DBus", Member = "NameOwnerChanged" },
    static (Message m, object? _) => { var r = m.GetBodyReader(); var name = r.ReadString(); r.ReadString(); return (name, r.ReadString()); },
    (ex, change, _, _) => { if (ex is null && change.NewOwner.Length == 0) watcher.Drop(change.Name); },
    ObserverFlags.None, emitOnCapturedContext: false);

MessageBuffer RequestName()
{
    using var w = connection.GetMessageWriter();
    w.WriteMethodCallHeader("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "RequestName", "su");
    w.WriteString(Name);
    w.WriteUInt32(4); // DO_NOT_QUEUE
    return w.CreateMessage();
}
var reply = await connection.CallMethodAsync(RequestName(), static (Message m, object? _) => m.GetBodyReader().ReadUInt32());
if (reply != 1) { Console.Error.WriteLine($"{Name} is already owned on this bus."); return 1; }
Console.WriteLine($"{Name} ready on {Address.Session}");
await Task.Delay(Timeout.Infinite);
return 0;

sealed class Watcher(Connection connection) : IMethodHandler
{
    private const string Iface = "org.kde.StatusNotifierWatcher";
    private readonly List<string> _items = new();
    public string Path => "/StatusNotifierWatcher";
    public bool RunMethodHandlerSynchronously(Message message) => true;

    public void Drop(string busName)
    {
        string[] gone;
        lock (_items) { gone = _items.Where(i => i.Split('/')[0] == busName).ToArray(); _items.RemoveAll(gone.Contains); }
        foreach (var item in gone) Emit("StatusNotifierItemUnregistered", item);
    }

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var m = context.Request;
        switch (m.InterfaceAsString, m.MemberAsString)
        {
            case (Iface, "RegisterStatusNotifierItem"):
                // The argument is a bus name (the item sits at /StatusNotifierItem) or an object path on the caller.
                var arg = m.GetBodyReader().ReadString();
                var item = arg.StartsWith('/') ? m.SenderAsString + arg : arg + "/StatusNotifierItem";
                lock (_items) if (!_items.Contains(item)) _items.Add(item);
                Reply(context, (ref MessageWriter w) => { });
                Emit("StatusNotifierItemRegistered", item);
                break;
            case (Iface, "RegisterStatusNotifierHost"):
                // A host that registers is neither recorded nor signalled in this stub, unlike a
                // real watcher, which tracks hosts and emits StatusNotifierHostRegistered.
                Reply(context, (ref MessageWriter w) => { });
                break;
            case ("org.freedesktop.DBus.Properties", "Get"):
                var r = m.GetBodyReader();
                r.ReadString();
                var prop = r.ReadString();
                Reply(context, (ref MessageWriter w) => WriteProperty(ref w, prop), "v");
                break;
            case ("org.freedesktop.DBus.Properties", "GetAll"):
                Reply(context, (ref MessageWriter w) =>
                {
                    var dict = w.WriteDictionaryStart();
                    foreach (var p in new[] { "RegisteredStatusNotifierItems", "IsStatusNotifierHostRegistered", "ProtocolVersion" })
                    {
                        w.WriteDictionaryEntryStart();
                        w.WriteString(p);
                        WriteProperty(ref w, p);
                    }
                    w.WriteDictionaryEnd(dict);
                }, "a{sv}");
                break;
            case ("org.freedesktop.DBus.Introspectable", "Introspect"):
                context.ReplyIntrospectXml([Encoding.UTF8.GetBytes(
                    "<interface name=\"org.kde.StatusNotifierWatcher\"><method name=\"RegisterStatusNotifierItem\"><arg type=\"s\" direction=\"in\"/></method><method name=\"RegisterStatusNotifierHost\"><arg type=\"s\" direction=\"in\"/></method><property name=\"RegisteredStatusNotifierItems\" type=\"as\" access=\"read\"/><property name=\"IsStatusNotifierHostRegistered\" type=\"b\" access=\"read\"/><property name=\"ProtocolVersion\" type=\"i\" access=\"read\"/><signal name=\"StatusNotifierItemRegistered\"><arg type=\"s\"/></signal><signal name=\"StatusNotifierItemUnregistered\"><arg type=\"s\"/></signal></interface>")]);
                break;
            default:
                context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", $"{m.InterfaceAsString}.{m.MemberAsString}");
                break;
        }
        return ValueTask.CompletedTask;
    }

    private void WriteProperty(ref MessageWriter w, string prop)
    {
        switch (prop)
        {
            case "RegisteredStatusNotifierItems":
                w.WriteSignature("as");
                lock (_items) w.WriteArray(_items.ToArray());
                break;
            // This stub reads true even when no host has registered, where a real watcher reports
            // whether one has.
            case "IsStatusNotifierHostRegistered": w.WriteVariantBool(true); break;
            default: w.WriteVariantInt32(0); break;
        }
    }

    private delegate void Body(ref MessageWriter w);

    private static void Reply(MethodContext context, Body body, string signature = "")
    {
        if (context.NoReplyExpected) return;
        var w = context.CreateReplyWriter(signature);
        try
        {
            body(ref w);
            context.Reply(w.CreateMessage());
        }
        finally { w.Dispose(); }
    }

    private void Emit(string signal, string item)
    {
        Console.WriteLine($"{signal} {item}");
        using var w = connection.GetMessageWriter();
        w.WriteSignalHeader(null, Path, Iface, signal, "s");
        w.WriteString(item);
        connection.TrySendMessage(w.CreateMessage());
    }
}
