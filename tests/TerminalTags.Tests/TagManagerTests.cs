/*
 * Checks that TagManager trims labels, raises TagCreated then TagsChanged on an add, raises
 * TagsChanged once per update that changes something and once per successful remove, and gives
 * white text to an explicit background colour.
 */
using TerminalTags.Tagging;
using Xunit;

namespace TerminalTags.Tests;

public class TagManagerTests
{
    [Fact]
    public void Add_rename_recolour_remove_raise_their_events()
    {
        var tags = new TagManager();
        var log = new List<string>();
        tags.TagCreated += (_, t) => log.Add("created:" + t.Label);
        tags.TagsChanged += (_, _) => log.Add("changed");

        var tag = tags.Add("  build  ", 0x42, "XTerm", "bash");
        Assert.Equal(["created:build", "changed"], log);
        Assert.True(tag.IsAttached);

        log.Clear();
        tags.Update(tag.Id, label: "deploy");
        tags.Update(tag.Id, bgColor: "#C73D3D", textColor: "#000000");
        // Repeating the same label raises nothing, which is why three updates log only two
        // changes.
        tags.Update(tag.Id, label: "deploy");
        Assert.Equal(["changed", "changed"], log);
        Assert.Equal(("deploy", "#C73D3D", "#000000"), (tag.Label, tag.BgColor, tag.TextColor));

        log.Clear();
        Assert.True(tags.Remove(tag.Id));
        // Removing the same id a second time returns false and raises no event.
        Assert.False(tags.Remove(tag.Id));
        Assert.Equal(["changed"], log);
        Assert.Empty(tags.Tags);
    }

    [Fact]
    public void Explicit_colour_gets_white_text()
    {
        var tag = new TagManager().Add("x", 1, "", "", bgColor: "#123456");
        Assert.Equal(("#123456", "#FFFFFF"), (tag.BgColor, tag.TextColor));
    }
}
