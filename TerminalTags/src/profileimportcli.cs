using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace TerminalTags
{
    /// <summary>
    /// Headless CLI entrypoint. Lets an installed instance receive a
    /// `terminaltags profile import &lt;path&gt;` invocation without spinning
    /// up the full UI. After staging we nudge the running app over a named
    /// pipe so it pops the approval dialog immediately.
    ///
    /// We attach to the parent console (`AttachConsole(ATTACH_PARENT_PROCESS)`)
    /// so stdout/stderr writes flow back into the shell that ran the
    /// command. Without this WinExe-style apps drop output to the floor.
    /// </summary>
    public static class ProfileImportCli
    {
        /// <summary>
        /// -1 asks AttachConsole for the console of the parent process, the shell that ran the
        /// command.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        /// <summary>
        /// Called with the raw startup args. Returns true if the
        /// args were CLI-structured (we own the process exit code), false if
        /// the caller should continue with normal app startup.
        /// </summary>
        public static bool TryHandle(string[] args)
        {
            // False hands control back to normal app startup; every path that returns true has
            // already set the exit code through Environment.Exit.
            if (args == null || args.Length == 0) return false;
            var first = args[0];
            if (string.IsNullOrEmpty(first)) return false;

            // Existing `--show-*` flags belong to the running instance and
            // shouldn't be intercepted here.
            if (first.StartsWith("--show-", StringComparison.Ordinal)) return false;

            // CLI subcommands or `--version` / `--help` / unknown flag -> we
            // intercept. The URI-launch path stays untouched.
            if (first.StartsWith("terminaltags://", StringComparison.OrdinalIgnoreCase))
                return false;

            // The return after Environment.Exit is never reached; it is there so the method
            // compiles.
            if (first == "--version" || first == "-v")
            {
                AttachConsole(ATTACH_PARENT_PROCESS);
                WriteOut(VersionString());
                Environment.Exit(0);
                return true;
            }
            if (first == "--help" || first == "-h" || first == "help")
            {
                AttachConsole(ATTACH_PARENT_PROCESS);
                WriteOut(UsageBlock());
                Environment.Exit(0);
                return true;
            }

            // `profile import <path>` - the only structured subcommand for now.
            int profileIdx = Array.IndexOf(args, "profile");
            // "profile" is looked for anywhere in args, so leading unknown tokens before it are
            // ignored.
            if (profileIdx >= 0)
            {
                // Exit code 2 marks a usage error; 1 is used for failures during import.
                if (profileIdx + 1 >= args.Length || args[profileIdx + 1] != "import")
                {
                    WriteErr(UsageBlock());
                    Environment.Exit(2);
                    return true;
                }
                if (profileIdx + 2 >= args.Length)
                {
                    WriteErr("usage: terminaltags profile import <path>");
                    Environment.Exit(2);
                    return true;
                }
                var path = args[profileIdx + 2];
                int rc = RunImport(path);
                Environment.Exit(rc);
                return true;
            }

            // Unknown structured invocation - treat as usage error.
            WriteErr(UsageBlock());
            Environment.Exit(2);
            return true;
        }

        private static string VersionString()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var v = asm.GetName().Version;
                if (v != null) return $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { }
            return "unknown";
        }

        private static string UsageBlock() =>
            "Terminal Tags CLI\n\nUsage:\n  terminaltags --version\n  terminaltags --help\n  terminaltags profile import <path>\n";

        private static int RunImport(string path)
        {
            // The import path attaches the console here; the version and help paths attach before
            // writing, and the usage-error paths write without attaching.
            AttachConsole(ATTACH_PARENT_PROCESS);
            try
            {
                if (!File.Exists(path))
                {
                    WriteErr($"error: file not found: {path}");
                    return 1;
                }

                string raw;
                try { raw = File.ReadAllText(path); }
                catch (Exception ex)
                {
                    WriteErr($"error: cannot read file: {ex.Message}");
                    return 1;
                }

                List<AgentProfile> profiles;
                try
                {
                    profiles = ParsePayload(raw, out var version);
                    // Profiles are parsed before the version is checked, so a malformed profiles
                    // array is reported as invalid JSON even under an unsupported version.
                    if (version != 1)
                    {
                        WriteErr($"error: unsupported manifest version: {version} (expected 1)");
                        return 1;
                    }
                }
                catch (Exception ex)
                {
                    // Any parse failure, including a missing profiles array or a non-integer
                    // version, is reported as invalid JSON.
                    WriteErr($"error: invalid JSON: {ex.Message}");
                    return 1;
                }

                // Minimal sanity: require name + command per item, fail loudly.
                foreach (var p in profiles)
                {
                    if (string.IsNullOrWhiteSpace(p.Name))
                    {
                        // IndexOf gives the 1-based position for the message; it finds the first
                        // equal entry, which is this one because entries are distinct objects.
                        WriteErr($"error: profile #{profiles.IndexOf(p) + 1} missing required field: name");
                        return 1;
                    }
                    if (string.IsNullOrWhiteSpace(p.Command))
                    {
                        WriteErr($"error: profile \"{p.Name}\" missing required field: command");
                        return 1;
                    }
                }
                // An empty profiles array passes the loop above and is rejected here.
                if (profiles.Count == 0)
                {
                    WriteErr("error: no profiles in manifest");
                    return 1;
                }

                int staged;
                try { staged = ProfileManager.WriteToStaging(profiles); }
                catch (Exception ex)
                {
                    WriteErr($"error: failed to stage profiles: {ex.Message}");
                    return 1;
                }

                // The pipe signal is attempted only after staging succeeded; its failure does not
                // change the exit code.
                TrySignalRunningApp();
                WriteOut($"Staged {staged} profile(s) for approval. Open Terminal Tags to review and approve.");
                return 0;
            }
            finally
            {
                // Detaching in finally runs on every return, including error paths.
                FreeConsole();
            }
        }

        /// <summary>
        /// Parse a manifest with the documented shape: top-level
        /// `version` + `profiles[]` with `name` and `command`. Optional
        /// per-profile: cwd, args[], env{}, color, tag.
        /// Throws InvalidDataException when the `profiles` array is missing.
        /// </summary>
        private static List<AgentProfile> ParsePayload(string raw, out int version)
        {
            version = 0;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // A version that is a number but not an integer makes GetInt32 throw, which surfaces
            // as invalid JSON.
            if (root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number)
                version = v.GetInt32();
            else
                version = 1; // tolerate missing version field; treat as 1.

            if (!root.TryGetProperty("profiles", out var profilesEl) || profilesEl.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("missing `profiles` array");

            var list = new List<AgentProfile>();
            foreach (var item in profilesEl.EnumerateArray())
            {
                // Missing or non-string name and command become "", which the caller's
                // required-field checks then reject.
                var name = GetString(item, "name") ?? "";
                var command = GetString(item, "command") ?? "";
                // We accept the more general "command string + separate args[]"
                // shape that the manifest documents. Split the command on
                // whitespace if it contains a space; explicit args[] follow the split tokens.
                var (cmd, parsedArgs) = SplitCommand(command);
                // Non-string entries in args are dropped silently.
                string[] args = item.TryGetProperty("args", out var argsEl) && argsEl.ValueKind == JsonValueKind.Array
                    ? parsedArgs.Concat(argsEl.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString() ?? ""))
                        .ToArray()
                    : parsedArgs;

                var env = new Dictionary<string, string>();
                if (item.TryGetProperty("env", out var envEl) && envEl.ValueKind == JsonValueKind.Object)
                {
                    // Non-string env values are skipped; a repeated key keeps the last value.
                    foreach (var kv in envEl.EnumerateObject())
                        if (kv.Value.ValueKind == JsonValueKind.String)
                            env[kv.Name] = kv.Value.GetString() ?? "";
                }

                list.Add(new AgentProfile
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = name,
                    Command = cmd,
                    Args = args,
                    WorkingDirectory = GetString(item, "cwd") ?? GetString(item, "workingDirectory") ?? "",
                    ColorHex = GetString(item, "color") ?? GetString(item, "colorHex") ?? "#3b9be6",
                    Description = GetString(item, "description") ?? GetString(item, "tag") ?? "",
                    Env = env,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                });
            }
            return list;
        }

        private static readonly JsonSerializerOptions ReadOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        private static string? GetString(JsonElement el, string name)
        {
            if (el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String)
                return p.GetString();
            return null;
        }

        /// <summary>
        /// Splits `command` on whitespace into (exe, args), keeping
        /// double-quoted chunks together and dropping the quotes.
        /// An empty or blank command yields ("", []).
        /// </summary>
        private static (string exe, string[] args) SplitCommand(string cmd)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return ("", Array.Empty<string>());
            var tokens = new List<string>();
            var cur = new StringBuilder();
            bool inQuote = false;
            foreach (var ch in cmd)
            {
                // Quotes toggle grouping and are dropped; there is no escaping, so "a b" becomes
                // one token a b, and an unclosed quote runs to the end.
                if (ch == '"') { inQuote = !inQuote; continue; }
                if (char.IsWhiteSpace(ch) && !inQuote)
                {
                    if (cur.Length > 0) { tokens.Add(cur.ToString()); cur.Clear(); }
                    continue;
                }
                cur.Append(ch);
            }
            if (cur.Length > 0) tokens.Add(cur.ToString());
            // A command of only quotes and spaces, such as "\"\"", yields no tokens and so an
            // empty exe.
            if (tokens.Count == 0) return ("", Array.Empty<string>());
            return (tokens[0], tokens.Skip(1).ToArray());
        }

        private static void TrySignalRunningApp()
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", "TerminalTags.ProfilesStaged", PipeDirection.Out);
                // Waits at most 500 ms for a listener; a timeout throws and is swallowed below.
                pipe.Connect(timeout: 500);
                using var w = new StreamWriter(pipe) { AutoFlush = true };
                // The message content is fixed; connecting and writing one line is the whole
                // notification.
                w.WriteLine("staged");
            }
            catch
            {
                // No running instance is listening. Best-effort only; not fatal.
            }
        }

        private static void WriteOut(string s)
        {
            // Write failures are swallowed so a missing or closed console cannot change the exit
            // code.
            try { Console.Out.WriteLine(s); Console.Out.Flush(); } catch { }
        }

        private static void WriteErr(string s)
        {
            try { Console.Error.WriteLine(s); Console.Error.Flush(); } catch { }
        }
    }
}
