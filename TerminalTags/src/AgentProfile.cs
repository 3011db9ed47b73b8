/*
 * Describes a named console process to launch, with its command, arguments, working directory,
 * environment and display color; the working directory can start with a home shortcut that is
 * expanded on read.
 */
using System;
using System.Collections.Generic;

namespace TerminalTags;

/// <summary>
/// Agent runtime profile — a named, pre-configured console process.
/// </summary>
public class AgentProfile
{
    /// <summary>
    /// A new random id is generated for each instance unless a stored value overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string[] Args { get; set; } = Array.Empty<string>();
    public string WorkingDirectory { get; set; } = "";
    public Dictionary<string, string> Env { get; set; } = new();
    public string ColorHex { get; set; } = "#3b9be6";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Only a leading "~" or "~/" is expanded: "~" becomes the user profile folder, "~/code"
    /// becomes that folder combined with "code", and "~code" or any other path is returned
    /// unchanged.
    /// </summary>
    public string ExpandedWorkingDirectory
    {
        get
        {
            if (string.IsNullOrEmpty(WorkingDirectory)) return "";
            if (WorkingDirectory.StartsWith("~/") || WorkingDirectory == "~")
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return WorkingDirectory == "~"
                    ? home
                    : System.IO.Path.Combine(home, WorkingDirectory[2..]);
            }
            return WorkingDirectory;
        }
    }
}
