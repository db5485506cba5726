namespace TalroVia.Application.Parties;

/// <summary>
/// What happened when asking "this customer was also bought from".
/// </summary>
public readonly record struct BecomeSupplierOutcome(
    BecomeSupplierVerdict Verdict,
    Guid SupplierUid,
    bool Created)
{
    /// <summary>Gets whether the act applied.</summary>
    public bool Applied => Verdict == BecomeSupplierVerdict.Applied;
}
