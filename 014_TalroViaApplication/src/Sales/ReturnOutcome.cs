namespace TalroVia.Application.Sales;

/// <summary>Which way the line was taken back.</summary>
public enum ReturnOutcomeKind
{
    /// <summary>The goods come back in; a refund pays them out.</summary>
    Refund = 1,

    /// <summary>The goods are exchanged; nothing is paid out.</summary>
    Exchange = 2,
}

/// <summary>Whether the customer's receipt comes with the goods — the No-Receipt checkbox.</summary>
public enum ReturnReceiptKind
{
    /// <summary>A normal return: the copy found at the till.</summary>
    With = 1,

    /// <summary>The no-receipt path.</summary>
    Without = 2,
}
