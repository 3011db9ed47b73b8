/*
 * Holds one breadcrumb with its first timestamp, source and sequence number, plus a repeat count
 * and last timestamp that can be updated in place.
 */
namespace BravelyAccount.Diagnostics;

/// <summary>Mutable dedup bookkeeping; never exposed as DTO.</summary>
internal sealed class TrailEntry
{
    public TrailEntry(DateTimeOffset ts, string src, FilteredBreadcrumb crumb, long seq)
    {
        Ts = ts;
        // LastTs starts equal to Ts, and Repeat starts at 1.
        LastTs = ts;
        Src = src;
        Crumb = crumb;
        BaseMessage = crumb.BaseMessage;
        Seq = seq;
    }

    public DateTimeOffset Ts { get; }
    public long Seq { get; }
    public int Repeat { get; set; } = 1;
    public DateTimeOffset LastTs { get; set; }
    public string Src { get; }
    public FilteredBreadcrumb Crumb { get; }
    public string BaseMessage { get; }
}
