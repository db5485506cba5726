namespace TalroVia.Application.Procurement;

/// <summary>The outcome of a save or archive: the verdict, plus the supplier it concerns.</summary>
public readonly record struct SupplierOutcome(
    SupplierVerdict Verdict,
    Guid SupplierUid);
