namespace TerminalTags.Tagging;

/// <summary>One palette row: the tag body fill and its text colour, both "#RRGGBB".</summary>
public sealed record PaletteEntry(string Bg, string Text);
