/*
 * Exercises the diagnostics pipeline. BreadcrumbFilter decides whether an event name becomes a
 * breadcrumb and which properties it keeps, DiagnosticsRedactor and DiagnosticLogBuffer scrub
 * personal text, and a BravelyDiagnostics report trims its log to a byte cap. The RedactionContext
 * supplies the home path, user name and host name that the redactor hides.
 */
using System.Text.Json;
using BravelyAccount.Diagnostics;
using TerminalTags.Diagnostics;
using Xunit;

namespace TerminalTags.Tests;

public class DiagnosticsTrailTests
{
    /// <summary>
    /// Home path, user name and machine name of a sample machine, shared by the redaction tests.
    /// </summary>
    private static readonly RedactionContext Machine = new("/home/ada", "ada", "adabox");

    [Fact]
    public void BreadcrumbFilterKeepsOnlyAllowedProperties()
    {
        // The family vocabulary is merged with a "tool" property that may only be "pick" or
        // "rename".
        var vocabulary = DiagnosticsVocabulary.Merge(DiagnosticsVocabulary.Family(),
            [new("tool", (IEnumerable<string>)["pick", "rename"])]);
        // Of the six properties, screen_mode, email and account_id are dropped. "weird" is not a
        // known value for state and becomes "other". Count and tool pass unchanged.
        var verdict = BreadcrumbFilter.Filter("tag_added",
            [new("tool", "pick"), new("screen_mode", "x"), new("email", "a@b.c"), new("account_id", 5), new("count", 3), new("state", "weird")],
            vocabulary, out var crumb);

        Assert.Equal(BreadcrumbVerdict.Kept, verdict);
        // The kept properties follow the event name in name order, and the three dropped ones are
        // counted in Dropped.
        Assert.Equal("tag_added count=3 state=other tool=pick", crumb.BaseMessage);
        Assert.Equal(3, crumb.Dropped);
        // A name with a space and capitals is rejected, while a name starting with "$" is skipped
        // rather than rejected.
        Assert.Equal(BreadcrumbVerdict.Rejected, BreadcrumbFilter.Filter("Tag Added", null, vocabulary, out _));
        Assert.Equal(BreadcrumbVerdict.Skipped, BreadcrumbFilter.Filter("$identify", null, vocabulary, out _));
    }

    [Fact]
    public void RedactorHidesEmailsTokensAndHome()
    {
        var text = DiagnosticsRedactor.Redact("sent to ada.l@example.com with token=s3cr3t from /home/ada/notes", Machine);
        Assert.DoesNotContain("example.com", text);
        Assert.DoesNotContain("s3cr3t", text);
        Assert.DoesNotContain("/home/ada", text);
    }

    [Fact]
    public void LogBufferRedactsAndKeepsDebugOnlyWhenVerbose()
    {
        var buffer = new DiagnosticLogBuffer();
        // Verbose is a static switch, so it is turned off before adding, which leaves the debug
        // line out of the snapshot.
        DiagnosticLogBuffer.SetVerboseEnabled(false);
        buffer.Add("debug", "test", "hidden");
        buffer.Warn("test", "mail me at someone@example.org", new InvalidOperationException("Bearer abc.def.ghi"));
        buffer.Info("test", "second");

        var all = buffer.Snapshot();
        // Two entries remain, the warning and the info line; the debug entry was not kept.
        Assert.Equal(2, all.Count);
        Assert.DoesNotContain("someone@example.org", all[0].Msg);
        Assert.Equal("InvalidOperationException", all[0].ExceptionType);
        Assert.DoesNotContain("abc.def.ghi", all[0].ExceptionMessage);
        // SnapshotNewest(1) returns only the most recent entry.
        Assert.Equal("second", Assert.Single(buffer.SnapshotNewest(1)).Msg);
    }

    [Fact]
    public void ReportDropsOldestLinesToFitItsCap()
    {
        var trail = new BravelyDiagnostics(machine: Machine);
        trail.Mark("report_opened");
        var report = trail.BuildReport("manual", analyticsOptedOut: false);
        // 400 lines of roughly 210 bytes each come to about 84,000 bytes, far over the 20,000-byte
        // cap, so the report must drop some.
        var appLog = Enumerable.Range(0, 400).Select(i => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
        {
            ["ts"] = DateTimeOffset.UnixEpoch.AddSeconds(i).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["level"] = "info", ["category"] = "app", ["msg"] = $"line {i} " + new string('x', 200),
        }).ToList();

        var doc = report.DiagnosticJson(new Dictionary<string, object?> { ["version"] = "1.0.0" },
            new Dictionary<string, object?>(), appLog, maxBytes: 20_000);

        // The serialised document fits the cap, the newest line survives and the oldest does not,
        // which shows trimming starts from the oldest.
        Assert.True(JsonSerializer.SerializeToUtf8Bytes(doc).Length <= 20_000);
        var kept = ((List<IReadOnlyDictionary<string, object?>>)doc["log_buffer"]!).Select(e => e["msg"] as string).ToList();
        Assert.Contains(kept, m => m != null && m.StartsWith("line 399 "));
        Assert.DoesNotContain(kept, m => m != null && m.StartsWith("line 0 "));
    }
}
