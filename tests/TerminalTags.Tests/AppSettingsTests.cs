/*
 * Checks that AppSettings writes its values to a JSON file and reads them back on construction,
 * that an unreadable file yields defaults, and that the beta update choice is seeded once from the
 * installed build and then kept. Each test builds a second AppSettings on the same path to see
 * what was persisted.
 */
using TerminalTags.Settings;
using TerminalTags.Tagging;
using Xunit;

namespace TerminalTags.Tests;

public class AppSettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, deleted in Dispose, so no two tests
    /// share a settings file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tt-settings-").FullName;
    private string StorePath => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Settings_survive_a_reload()
    {
        var settings = new AppSettings(StorePath);
        // Only the first entry is valid as written. After the reload, the entry with an unparsable
        // background is gone, the three-digit background is kept, and the unparsable foreground
        // becomes #FFFFFF.
        settings.SetPalette([new PaletteEntry("#112233", "#FFEEDD"), new PaletteEntry("junk", "#000000"), new PaletteEntry("#ABC", "nope")]);
        settings.TagShape = TagShape.Pill;
        // The surrounding spaces are there to show that the reloaded font name comes back trimmed.
        settings.TagFont = "  DejaVu Sans  ";
        settings.Hotkey = new HotkeyBinding("VcT", true, false, true);
        settings.AnalyticsEnabled = false;

        var reloaded = new AppSettings(StorePath);
        Assert.Equal([new PaletteEntry("#112233", "#FFEEDD"), new PaletteEntry("#ABC", "#FFFFFF")], reloaded.Palette);
        Assert.Equal(TagShape.Pill, reloaded.TagShape);
        Assert.Equal("DejaVu Sans", reloaded.TagFont);
        Assert.Equal(new HotkeyBinding("VcT", true, false, true), reloaded.Hotkey);
        Assert.False(reloaded.AnalyticsEnabled);
    }

    [Fact]
    public void Fresh_or_corrupt_file_gives_defaults()
    {
        File.WriteAllText(StorePath, "{ not json");
        var settings = new AppSettings(StorePath);
        Assert.Equal(TagPalette.Defaults, settings.Palette);
        Assert.Equal(TagShape.Rounded, settings.TagShape);
        Assert.Equal(new HotkeyBinding("VcBackQuote", true, true, true), settings.Hotkey);
    }

    [Fact]
    public void Beta_channel_is_seeded_once_from_the_installed_build()
    {
        Assert.True(new AppSettings(StorePath).ResolveBetaUpdates(installedIsPrerelease: true));
        var reloaded = new AppSettings(StorePath);
        Assert.Equal("linux-beta", reloaded.UpdateChannel);
        // Once seeded, the channel stays beta even when a stable build asks.
        Assert.True(reloaded.ResolveBetaUpdates(installedIsPrerelease: false));
    }
}
