/*
 * Collects a full-name word and a computer-name word for redaction from platform sources. On
 * Windows these are the account's display name (falling back to the local account's full name) and
 * the DNS host name; on Linux they are the passwd GECOS field and /etc/machine-info. Read swallows
 * any failure, then passes both through Usable against the user and host names the caller already
 * knows. Each result is therefore either a distinct trimmed word of three or more characters or
 * null, and other platforms yield two nulls.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace BravelyAccount.Diagnostics;

/// <summary>Reads the machine's own name words on the platforms that have them - on Windows the
/// account's display name and the DNS host name, and under Linux the passwd GECOS full name and the
/// PRETTY_HOSTNAME from /etc/machine-info. A value that equals the identity already known, or is
/// shorter than 3 characters, is treated as absent.</summary>
internal static class MachineWords
{
    public static (string FullName, string ComputerName) Read(string user, string host)
    {
        string full = null, computer = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                full = WindowsFullName(user);
                var name = Dns.GetHostName();
                if (!string.IsNullOrWhiteSpace(name)) computer = name;
            }
            else if (OperatingSystem.IsLinux())
            {
                if (user != null && File.Exists("/etc/passwd")) full = GecosFullName(File.ReadAllText("/etc/passwd"), user);
                if (File.Exists("/etc/machine-info")) computer = PrettyHostname(File.ReadAllText("/etc/machine-info"));
            }
        }
        catch { /* best-effort machine identity */ }
        return (Usable(full, user), Usable(computer, host));
    }

    /// <summary>
    /// Trims before both checks: " bob " against "Bob" trims to "bob", which is three characters
    /// long but equals the known name ignoring case, so the result is null.
    /// </summary>
    internal static string Usable(string word, string already) =>
        !string.IsNullOrWhiteSpace(word) && word.Trim().Length >= 3 &&
        !string.Equals(word.Trim(), already, StringComparison.OrdinalIgnoreCase) ? word.Trim() : null;

    internal static string GecosFullName(string passwd, string user)
    {
        foreach (var line in passwd.Split('\n'))
        {
            // Strips a trailing CR so CRLF files match too; the fifth field is GECOS, and only its
            // text before the first comma is the name, so "Full Name,Room 1,," gives "Full Name".
            var fields = line.TrimEnd('\r').Split(':');
            if (fields.Length >= 5 && string.Equals(fields[0], user, StringComparison.Ordinal))
            {
                var gecos = fields[4].Split(',')[0].Trim();
                // The first line whose user field matches ends the search, even when its name part
                // is empty.
                return gecos.Length == 0 ? null : gecos;
            }
        }
        return null;
    }

    internal static string PrettyHostname(string machineInfo)
    {
        foreach (var line in machineInfo.Split('\n'))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("PRETTY_HOSTNAME=", StringComparison.Ordinal)) continue;
            var value = trimmed["PRETTY_HOSTNAME=".Length..].Trim();
            // Only a matching pair of outer quotes is removed, then escaped quotes are unescaped,
            // so "Lab \"A\"" becomes Lab "A".
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0]) value = value[1..^1];
            value = value.Replace("\\\"", "\"", StringComparison.Ordinal).Replace("\\'", "'", StringComparison.Ordinal).Trim();
            return value.Length == 0 ? null : value;
        }
        return null;
    }

    /// <summary>GetUserNameExW(NameDisplay) for the signed-in account, else the user name's
    /// NetUserGetInfo level-10 full name. Returns null rather than throwing when neither is
    /// available.</summary>
    private static string WindowsFullName(string user)
    {
        try
        {
            uint length = 256; var buffer = new StringBuilder((int)length);
            // A false return or an empty buffer falls through to the account lookup below.
            if (GetUserNameExW(NameDisplay, buffer, ref length) && buffer.Length > 0) return buffer.ToString();
        }
        catch { }
        if (string.IsNullOrEmpty(user)) return null;
        nint info = nint.Zero;
        try
        {
            // A nonzero status means failure; once info is set, the buffer the call allocated is
            // released in finally on every path.
            if (NetUserGetInfo(null, user, 10, out info) != 0 || info == nint.Zero) return null;
            var data = Marshal.PtrToStructure<UserInfo10>(info);
            return string.IsNullOrWhiteSpace(data.FullName) ? null : data.FullName;
        }
        catch { return null; }
        finally { if (info != nint.Zero) { try { NetApiBufferFree(info); } catch { } } }
    }

    /// <summary>
    /// Sequential Unicode layout mirrors the level-10 user info record, so the field order decides
    /// which pointer becomes FullName.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo10 { public string Name, Comment, UserComment, FullName; }

    private const int NameDisplay = 3;
    [DllImport("secur32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool GetUserNameExW(int nameFormat, StringBuilder buffer, ref uint size);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int NetUserGetInfo(string serverName, string userName, int level, out nint buffer);
    [DllImport("netapi32.dll", ExactSpelling = true)] private static extern int NetApiBufferFree(nint buffer);
}
