namespace TalroVia.Application.Security;

/// <summary>The verdict of an approval and the approving identity, if any.</summary>
public readonly record struct ApprovalOutcome(ApprovalVerdict Verdict, Guid? ApproverUid = null)
{
    /// <summary>
    /// All verdicts except these two block the operation.
    /// </summary>
    public bool MayProceed => Verdict is ApprovalVerdict.NotRequired or ApprovalVerdict.Approved;
}
