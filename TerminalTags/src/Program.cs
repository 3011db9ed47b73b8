using System.Runtime.ExceptionServices;
using BravelyAccountGtk;
using BravelyAccount.Diagnostics;
using GLib;
using TerminalTags;
using TerminalTags.Diagnostics;
using TerminalTags.Gtk;
using TerminalTags.Services.Updates;
using Application = Gtk.Application;
using ApplicationFlags = Gio.ApplicationFlags;
using EventArgs = System.EventArgs;
using Array = System.Array;

namespace TerminalTags;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        StartupDirectoryGuard.Apply();
        // Crash handlers go in before the Velopack hook, so a failure during install or update
        // handling is still captured.
        InstallCrashHandlers();
        InstallDispatcherCrashHandler();

        // Velopack lifecycle hook must run before any UI/settings I/O so install,
        // update, obsolete, and uninstall events can complete and exit cleanly.
        VelopackUpdateProvider.HandleStartup(args);

        // Only the long form `--version` is treated as a CLI flag.
        if (Array.IndexOf(args, "--version") >= 0)
        {
            Console.WriteLine(Constants.Version);
            return 0;
        }

        if (SelfTest.IsRequested(args))
            return SelfTest.Run(args);

        var app = Application.New("dev.bravely.terminaltags", ApplicationFlags.DefaultFlags);

        // BravelyAccountGtk's callbacks marshal through UiDispatcher. Wire the
        // dispatcher to GTK's idle queue so they land on the main loop.
        UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(200, () =>
        {
            action();
            // Returning false removes the idle source, so each queued action runs once.
            return false;
        }));

        AppController? controller = null;

        app.OnActivate += (_, _) =>
        {
            // Activation can fire again while the app is running. Only the first one builds and
            // starts the controller; later ones just present it.
            if (controller is null)
            {
                controller = new AppController(app);
                controller.Start();
            }
            else
            {
                controller.Present();
            }
        };

        return app.RunWithSynchronizationContext(null);
    }

    // Capture unhandled exceptions before they take the process down silently.
    // Handlers can run on any runtime/finalizer thread, so they only
    // snapshot/redact/persist the fatal diagnostic.
    private static void InstallCrashHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            CaptureFatal("appdomain", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CaptureFatal("task", e.Exception);
            // Marking the exception observed keeps the runtime from escalating it after it has
            // been logged.
            e.SetObserved();
        };
    }

    // GirCore hands an exception raised inside a GLib/GTK callback to its own handler, which
    // prints it and ends the process before the AppDomain handler could run. It is captured the
    // same way here, and the process still ends.
    internal static void InstallDispatcherCrashHandler()
    {
        GLib.UnhandledException.SetHandler(ex =>
        {
            CaptureFatal("glib", ex);
            Console.Error.WriteLine($"Unhandled exception in a GLib callback: {ex}");
            Environment.Exit(1);
        });
    }

    private static void CaptureFatal(string kind, Exception? ex)
    {
        var message = $"uncaught {kind}: {ex}";
        var safe = LogRedaction.Redact(message);
        try
        {
            // The diagnostics session ends as a crash, so the next start sends its automatic report.
            BravelyDiagnostics.Shared.RecordCrash();
        }
        catch
        {
            // Fatal diagnostics must never block the crash path.
        }
        try
        {
            DiagnosticLogBuffer.Shared.Add("error", "crash", message, ex);
        }
        catch
        {
            // Fatal diagnostics must never block the crash path.
        }
        try
        {
            // A crash can happen before any settings I/O has created the config directory.
            Directory.CreateDirectory(Constants.ConfigDir);
            RotatingAppendAllText(
                Path.Combine(Constants.ConfigDir, "crash.log"),
                $"{DateTimeOffset.UtcNow:O} [ERROR] {safe}{Environment.NewLine}");
        }
        catch
        {
            // Crash-path diagnostics must never mask the original exception.
        }
        try
        {
            Console.Error.Flush();
            Console.Out.Flush();
        }
        catch
        {
            // Crash-path diagnostics must never mask the original exception.
        }
    }

    private static void RotatingAppendAllText(string path, string text, long maxBytes = 10L * 1024 * 1024, int maxAgeDays = 7)
    {
        try
        {
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                // Rotation is checked before appending. A file over 10 MiB (10,485,760 bytes) or
                // last written more than 7 days ago is replaced, so the new entry starts a fresh
                // log.
                if (info.Length > maxBytes
                    || (DateTimeOffset.UtcNow - info.LastWriteTimeUtc).TotalDays > maxAgeDays)
                {
                    var backup = path + ".1";
                    // Only one backup is kept; each rotation overwrites the previous ".1".
                    File.Copy(path, backup, overwrite: true);
                    File.WriteAllText(path, string.Empty);
                }
            }

            File.AppendAllText(path, text);
        }
        catch
        {
            // Diagnostic rotation must never block the crash path.
        }
    }
}
