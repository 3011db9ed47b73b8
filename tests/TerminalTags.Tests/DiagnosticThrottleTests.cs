/*
 * Checks DiagnosticThrottle's per-reason hourly limit with the file system and clock replaced by a
 * dictionary and a mutable time. Each new throttle built by Make therefore reads what the previous
 * one wrote, as it would across a restart.
 */
using TerminalTags.Diagnostics;
using Xunit;

namespace TerminalTags.Tests;

public class DiagnosticThrottleTests
{
    [Fact]
    public void One_upload_per_reason_per_hour_across_restarts()
    {
        var files = new Dictionary<string, string>();
        var now = DateTimeOffset.Parse("2026-12-01T12:00:00Z");
        DiagnosticThrottle Make() => new("t.json", (p, s) => files[p] = s, p => files.GetValueOrDefault(p), () => now);

        var throttle = Make();
        Assert.True(throttle.ShouldUpload("crash"));
        throttle.RecordUpload("crash");
        Assert.False(throttle.ShouldUpload("crash"));
        Assert.True(throttle.ShouldUpload("hang"));

        now = now.AddMinutes(59);
        Assert.False(Make().ShouldUpload("crash"));
        // At 59 minutes the recorded crash still blocks; one more minute reaches the hour, and a
        // fresh throttle allows it.
        now = now.AddMinutes(1);
        Assert.True(Make().ShouldUpload("crash"));
    }
}
