using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravelyAccount.Diagnostics;

/// <summary>The machine-specific layer of redaction: home directory, user and host names, full
/// name, computer name and extra private directories - the things a regex alone cannot recognize.
/// Plain data, no redaction logic of its own - the matching rules live in
/// <see cref="DiagnosticsRedactor"/>, which is what actually renders a redacted string out of this.</summary>
public sealed class RedactionContext
{
    public RedactionContext(string home, string user, string host,
        System.Collections.Generic.IEnumerable<string> fixedPaths = null,
        string fullName = null, string computerName = null)
    {
        // Empty strings become null so that later checks only need to test for null, and so an
        // empty name never builds a pattern that matches everywhere.
        Home = string.IsNullOrEmpty(home) ? null : home;
        User = string.IsNullOrEmpty(user) ? null : user;
        Host = string.IsNullOrEmpty(host) ? null : host;
        FullName = string.IsNullOrWhiteSpace(fullName) ? null : fullName.Trim();
        ComputerName = string.IsNullOrWhiteSpace(computerName) ? null : computerName.Trim();
        // Fixed paths are normalised to their ~ form before Distinct, so one path given once with
        // home spelled out and once as ~ becomes a single entry.
        FixedPaths = (fixedPaths ?? Array.Empty<string>()).Where(p => !string.IsNullOrEmpty(p))
            .Select(p => HomeForm(p, Home)).Distinct(StringComparer.Ordinal).ToArray();

        // Each fixed path is matched both in its ~ form and with the home directory spelled out,
        // longest first so a longer directory name wins over its own prefix.
        foreach (var path in FixedPaths)
        {
            var variants = new HashSet<string> { path };
            // The replacement label stays the ~ form even when the match is against the expanded
            // home spelling, so the home directory never appears in output.
            if (Home != null && path.StartsWith('~')) variants.Add(Home + path[1..]);
            // Longest variant first: the expanded form contains more text than the ~ form, so it
            // is tried before the shorter one.
            foreach (var numbered in variants.OrderByDescending(x => x.Length))
            {
                // A following path continuation extends the match when it ends at the end of the line,
                // a quote, bracket or separator, or before a "name=" attribute; otherwise the literal
                // must not be followed by a path character.
                fixedPatterns.Add((path, new Regex(
                    Regex.Escape(numbered)
                    + @"(?:((?:[\\/][A-Za-z0-9._-]+)+)(?=$|[""'),;\]}]|\s+[A-Za-z_][A-Za-z0-9_.-]*=)|(?![A-Za-z0-9._\\/-]))",
                    RegexOptions.Multiline, DiagnosticsRedactor.MatchTimeout)));
            }
        }

        // Name words: computer name, full name, user name, then host name (with an optional .local).
        var words = new List<(Regex, string)>();
        {
            // Order matters when patterns run in sequence: computer and full names are tried
            // before the shorter user and host names, which may be substrings of them.
            var computerNameWord = Word(ComputerName, string.Empty);
            if (computerNameWord != null) words.Add((computerNameWord, "<host>"));
            var fullNameWord = Word(FullName, string.Empty);
            if (fullNameWord != null) words.Add((fullNameWord, "<user>"));
            var userWord = Word(User, string.Empty);
            if (userWord != null) words.Add((userWord, "<user>"));
            // Host matching also swallows a trailing .local, so "name.local" is replaced whole
            // rather than leaving ".local" behind.
            var hostWord = Word(Host, @"(?:\.local)?");
            if (hostWord != null) words.Add((hostWord, "<host>"));
        }
        WordPatterns = words;
    }

    /// <summary>A bare name -> <c>&lt;user&gt;</c>/<c>&lt;host&gt;</c> match only fires at an
    /// identifier-token boundary on both sides, so a substring of a longer word is left alone. Names
    /// shorter than 3 characters are not matched.</summary>
    private static Regex Word(string word, string extra) =>
        word is { Length: >= 3 } ? new Regex(@"(?<![A-Za-z0-9._@-])" + Regex.Escape(word) + extra + @"(?![A-Za-z0-9._@-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, DiagnosticsRedactor.MatchTimeout) : null;

    /// <summary>Rewrites a path under the home directory to its <c>~</c> form; any other path is
    /// returned unchanged.</summary>
    internal static string HomeForm(string path, string home)
    {
        if (string.IsNullOrEmpty(home)) return path;
        // The separator check stops a sibling such as a home of /home/al from rewriting
        // /home/alice; both / and \ are accepted so Windows paths also qualify.
        if (path == home
            || path.StartsWith(home + "/", StringComparison.Ordinal)
            || path.StartsWith(home + "\\", StringComparison.Ordinal))
            return "~" + path.Substring(home.Length);
        return path;
    }

    public string Home { get; }
    public string User { get; }
    public string Host { get; }
    public string FullName { get; }
    public string ComputerName { get; }
    public IReadOnlyList<string> FixedPaths { get; }

    internal IReadOnlyList<(string, Regex)> FixedPatterns => fixedPatterns;
    private readonly List<(string, Regex)> fixedPatterns = new();
    internal IReadOnlyList<(Regex, string)> WordPatterns { get; }

    /// <summary>Same machine identity, with a different set of caller-detected private
    /// directories.</summary>
    public RedactionContext WithFixedPaths(System.Collections.Generic.IEnumerable<string> fixedPaths) =>
        new(Home, User, Host, fixedPaths, FullName, ComputerName);

    /// <summary>Reads the current process's own identity through the runtime's public API
    /// (<c>GetFolderPath(UserProfile)</c>, <c>UserName</c>, <c>MachineName</c>), extended with the
    /// machine's name words from <see cref="MachineWords"/>.</summary>
    public static RedactionContext ForThisMachine(System.Collections.Generic.IEnumerable<string> fixedPaths = null)
    {
        string home = null, user = null, host = null;
        // Each lookup can fail independently; a failed one leaves null, and the constructor then
        // builds no pattern for it.
        try { home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile); } catch { }
        try { user = System.Environment.UserName; } catch { }
        try { host = System.Environment.MachineName; } catch { }
        var (full, computer) = MachineWords.Read(user, host);
        return new RedactionContext(home, user, host, fixedPaths, full, computer);
    }
}
