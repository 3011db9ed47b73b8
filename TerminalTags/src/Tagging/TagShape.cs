namespace TerminalTags.Tagging;

/// <summary>The tag body silhouette.</summary>
public enum TagShape
{
    Rounded,
    Pill,
    Square,
}
