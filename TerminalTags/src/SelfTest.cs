/*
 * Runs a one-shot tagging check from the command line and turns the outcome into an exit code. Run
 * reads the arguments in a single pass, checks the window id and colour, then starts a TagBackend,
 * tags the window, waits out the hold period and disposes the backend. IsRequested lets the caller
 * decide whether to send startup into Run. Once the backend is constructed, the finally block
 * disposes it on every path, including the early returns with code 3.
 */
using System.Globalization;
using TerminalTags.Overlay;
using TerminalTags.Tagging;

namespace TerminalTags;

/// <summary>
/// Headless self-test for the tag backend: tags the window with the given id
/// and holds long enough for the badge to be captured, then exits.
///
/// Usage: <c>TerminalTags --selftest-tag &lt;xid&gt; [--color #RRGGBB] [--label TEXT] [--hold-seconds N]</c>.
/// Exit codes: 0 on success, 2 for invalid arguments, 3 when the backend
/// cannot be started or is not active.
/// </summary>
internal static class SelfTest
{
    public const string Flag = "--selftest-tag";

    public static bool IsRequested(string[] args) =>
        Array.IndexOf(args, Flag) >= 0;

    public static int Run(string[] args)
    {
        string? xidText = null;
        string color = "#D97706";
        string label = "TEST";
        int holdSeconds = 8;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case Flag:
                    // A trailing flag with no value is skipped, so xidText stays null and the
                    // check below returns 2.
                    if (i + 1 >= args.Length) break;
                    xidText = args[++i];
                    break;
                case "--color":
                    if (i + 1 >= args.Length) break;
                    color = args[++i];
                    break;
                case "--label":
                    if (i + 1 >= args.Length) break;
                    label = args[++i];
                    break;
                case "--hold-seconds":
                    // A non-numeric value is not consumed and is read as the next argument
                    // instead. A negative value is accepted and ends the hold loop at once.
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out int v))
                    {
                        holdSeconds = v;
                        i++;
                    }
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(xidText) || !TryParseXid(xidText, out nint xid))
        {
            Console.Error.WriteLine(
                $"[selftest] missing/invalid window id. Usage: {Flag} <xid> [--color #RRGGBB] [--label TEXT] [--hold-seconds N]");
            return 2;
        }
        // Only whether the colour parses matters here. The components are discarded and the raw
        // string is passed on.
        if (!TagPalette.TryParseHex(color, out _, out _, out _))
        {
            Console.Error.WriteLine($"[selftest] invalid color '{color}'. Expected #RRGGBB.");
            return 2;
        }

        Console.WriteLine(
            $"[selftest] tagging window 0x{xid.ToInt64():x} label='{label}' color={color} hold={holdSeconds}s");

        var backend = new TagBackend(new TagManager());
        try
        {
            // Subscribed before Start so advisories raised while starting are printed too.
            backend.Advisory += (_, msg) =>
                Console.WriteLine($"[selftest] backend advisory: {msg}");
            if (!backend.Start())
            {
                Console.Error.WriteLine("[selftest] backend failed to start (no reachable X server?).");
                return 3;
            }
            if (!backend.IsActive)
            {
                Console.Error.WriteLine("[selftest] backend started but is not active (X connection not open).");
                return 3;
            }

            backend.TagWindowForSelfTest(xid, label, color);
            Console.WriteLine("[selftest] tag enqueued; holding so the badge can be captured.");
            // Polls against a UTC deadline in 200 ms steps, so a hold of 8 gives about 40 sleeps.
            var until = DateTime.UtcNow.AddSeconds(holdSeconds);
            while (DateTime.UtcNow < until)
                System.Threading.Thread.Sleep(200);
            Console.WriteLine("[selftest] hold elapsed; exiting.");
            return 0;
        }
        finally
        {
            backend.Dispose();
        }
    }

    private static bool TryParseXid(string s, out nint xid)
    {
        s = s.Trim();
        long val;
        // With the prefix, the rest is hex, so "0x1A" gives 26. Without it, the text is parsed as
        // decimal.
        bool ok = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(s.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val)
            : long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out val);
        xid = (nint)val;
        // val is 0 when parsing fails, and an id of 0 is rejected as well.
        return ok && val != 0;
    }
}
