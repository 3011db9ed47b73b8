/*
 * Describes one entry of the Linux tray menu: its id, kind, and an optional label, PNG icon bytes
 * and click callback. The factories build each kind with only the fields it uses.
 */
namespace TerminalTags.Platform.Linux;

internal sealed class TrayMenuItem
{
    public int Id { get; init; }
    public TrayMenuItemKind Kind { get; init; }
    public string Label { get; init; } = string.Empty;
    public byte[]? IconPng { get; init; }
    public Action? Invoke { get; init; }

    public static TrayMenuItem ActionItem(int id, string label, Action invoke, byte[]? icon = null)
        => new() { Id = id, Label = label, Kind = TrayMenuItemKind.Action, Invoke = invoke, IconPng = icon };

    /// <summary>
    /// A separator carries only an id, so its label is empty and it has no callback.
    /// </summary>
    public static TrayMenuItem SeparatorItem(int id)
        => new() { Id = id, Kind = TrayMenuItemKind.Separator };

    public static TrayMenuItem DisabledItem(int id, string label)
        => new() { Id = id, Label = label, Kind = TrayMenuItemKind.Disabled };
}
