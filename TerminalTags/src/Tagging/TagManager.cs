namespace TerminalTags.Tagging;

/// <summary>
/// A user-authored tag: a label plus the captured window's reference,
/// with a color pair.
/// </summary>
public sealed class Tag
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string Label { get; set; } = string.Empty;

    /// <summary>Tag body fill, "#RRGGBB".</summary>
    public string BgColor { get; set; } = TagPalette.DefaultAmber;

    /// <summary>Text color, "#RRGGBB" (default white).</summary>
    public string TextColor { get; set; } = "#FFFFFF";
    public string TargetWmClass { get; set; } = string.Empty;

    /// <summary>
    /// The captured window's title at creation, a display-side hint only.
    /// Empty when unknown.
    /// </summary>
    public string TargetTitleHint { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Handle of the captured window; 0 when unknown.
    /// </summary>
    public nint TargetXid { get; set; }

    /// <summary>True when the captured window's handle is known.</summary>
    public bool IsAttached => TargetXid != nint.Zero;
}

/// <summary>
/// The in-memory tag collection and its change notification.
/// </summary>
public sealed class TagManager
{
    private readonly object _gate = new();
    private readonly List<Tag> _tags = new();

    public event EventHandler? TagsChanged;

    /// <summary>Raised when a tag is created (not on edit/remove).</summary>
    public event EventHandler<Tag>? TagCreated;

    public IReadOnlyList<Tag> Tags
    {
        // Returns a copy taken under the lock, so callers can enumerate while other threads add or
        // remove. The Tag objects themselves are shared, not copied.
        get { lock (_gate) return _tags.ToList(); }
    }

    /// <summary>Creates and stores a tag, assigning the next palette
    /// entry unless a bg color is given.</summary>
    public Tag Add(string label, nint targetXid, string targetWmClass, string targetTitleHint, string? bgColor = null)
    {
        Tag created;
        lock (_gate)
        {
            // The palette slot follows the current count: with eight entries, the tenth tag gets
            // entry 1. Removals lower the count, so a new tag can reuse a color that is still in
            // use.
            var entry = TagPalette.NextEntry(_tags.Count);
            created = new Tag
            {
                Label = (label ?? string.Empty).Trim(),
                BgColor = bgColor ?? entry.Bg,
                // An explicit bg gets white text; otherwise the palette's text color.
                TextColor = bgColor is null ? entry.Text : "#FFFFFF",
                TargetXid = targetXid,
                TargetWmClass = targetWmClass ?? string.Empty,
                TargetTitleHint = targetTitleHint ?? string.Empty,
            };
            _tags.Add(created);
        }

        // Events fire after the lock is released, so handlers can call back into the manager.
        // TagCreated is always raised before TagsChanged.
        TagCreated?.Invoke(this, created);
        TagsChanged?.Invoke(this, EventArgs.Empty);
        return created;
    }

    /// <summary>Removes a tag; returns false when the id is unknown.</summary>
    public bool Remove(string tagId)
    {
        bool removed;
        lock (_gate)
            removed = _tags.RemoveAll(t => t.Id == tagId) > 0;

        if (removed)
            TagsChanged?.Invoke(this, EventArgs.Empty);

        return removed;
    }

    /// <summary>
    /// Edits a tag's presentation in place (rename / recolor); null leaves
    /// a field untouched. Raises TagsChanged when anything changed.
    /// </summary>
    public void Update(string tagId, string? label = null, string? bgColor = null, string? textColor = null)
    {
        var changed = false;
        lock (_gate)
        {
            var tag = _tags.FirstOrDefault(t => t.Id == tagId);
            // An unknown id is a silent no-op, and no event is raised.
            if (tag is null)
                return;

            if (label is not null && tag.Label != label)
            {
                tag.Label = label.Trim();
                changed = true;
            }

            if (bgColor is not null && tag.BgColor != bgColor)
            {
                tag.BgColor = bgColor;
                changed = true;
            }

            if (textColor is not null && tag.TextColor != textColor)
            {
                tag.TextColor = textColor;
                changed = true;
            }
        }

        if (changed)
            TagsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The tag with the given id, or null.</summary>
    public Tag? Find(string tagId)
    {
        // Returns the live instance. Editing its properties directly skips the lock and raises no
        // TagsChanged.
        lock (_gate)
            return _tags.FirstOrDefault(t => t.Id == tagId);
    }
}
