namespace TalroVia.Domain.Payments;

/// <summary>The shape of one computed quick-tender button.</summary>
public enum QuickTenderKind
{
    /// <summary>Exactly the remaining pending total.</summary>
    Exact = 1,

    /// <summary>The next rounded step that reaches or exceeds the total, when it is not a listed denomination (e.g. 973 -> 1,000).</summary>
    NextStep = 2,

    /// <summary>A listed denomination at or above the total.</summary>
    Denomination = 3,
}
