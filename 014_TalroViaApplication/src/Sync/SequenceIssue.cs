namespace TalroVia.Application.Sync;

/// <summary>A single value drawn under a grant — the peer's number for its own next entity.</summary>
public readonly record struct SequenceIssue(SequenceIssueVerdict Verdict, long Value)
{
    public static SequenceIssue Refused(SequenceIssueVerdict verdict) => new(verdict, 0);
}
