namespace TalroVia.Application.Sales;

/// <summary>Which way the line was taken back (§20, §2.3).</summary>
public enum ReturnOutcomeKind
{
    /// <summary>The goods come back in; a refund pays them out.</summary>
    Refund = 1,

    /// <summary>The goods are exchanged; nothing is paid out (§20 step 9).</summary>
    Exchange = 2,
}

/// <summary>Whether the customer's receipt comes with the goods (§17.4) — the No-Receipt checkbox (P41-SCHED-09).</summary>
public enum ReturnReceiptKind
{
    /// <summary>A normal return: the copy found at the till.</summary>
    With = 1,

    /// <summary>The no-receipt path (§20.1b).</summary>
    Without = 2,
}
