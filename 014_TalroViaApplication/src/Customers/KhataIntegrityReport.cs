namespace TalroVia.Application.Customers;

/// <summary>The outcome of one khata integrity pass.</summary>
public readonly record struct KhataIntegrityReport(
    KhataCheckTrigger Trigger,
    int CustomersExamined,
    int EntriesExamined,
    IReadOnlyList<KhataFinding> Findings)
{
    /// <summary>True when the pass produced no findings.</summary>
    public bool IsClean => Findings.Count == 0;
}
