/*
 * Checks the update rules as tables. Resolve returns the recorded choice when there is one,
 * otherwise the installed build's value, and null when neither is known. IsPrerelease needs text
 * after the hyphen, so 0.9.48- is not a prerelease.
 */
using TerminalTags.Services.Updates;
using Xunit;

namespace TerminalTags.Tests;

public class UpdatePolicyTests
{
    [Theory]
    [InlineData(null, true, true)]
    [InlineData(false, true, false)]
    [InlineData(true, null, true)]
    [InlineData(null, null, null)]
    public void Recorded_choice_wins_over_the_installed_build(bool? recorded, bool? installed, bool? expected)
        => Assert.Equal(expected, UpdateChannelPolicy.Resolve(recorded, installed));

    [Theory]
    [InlineData("0.9.48-beta.11+abc123", true)]
    [InlineData("0.9.48+abc123", false)]
    [InlineData("0.9.48-", false)]
    public void Prerelease_is_read_from_the_version(string version, bool expected)
        => Assert.Equal(expected, UpdateChannelPolicy.IsPrerelease(version));

    /// <summary>
    /// A tagged version matches its plain base, but two different tags on the same base do not.
    /// Equal strings are not enough either: 1.0 against itself gives false.
    /// </summary>
    [Theory]
    [InlineData("0.9.48-beta.11+abc", "0.9.48", true)]
    [InlineData("0.9.48-beta.1", "0.9.48-beta.1", true)]
    [InlineData("0.9.48-beta.1", "0.9.48-beta.2", false)]
    [InlineData("0.9.48", "0.9.49", false)]
    [InlineData("1.0", "1.0", false)]
    public void Same_base_compares_numeric_base_and_prerelease(string a, string b, bool expected)
        => Assert.Equal(expected, UpdateVersioning.SameBase(a, b));
}
