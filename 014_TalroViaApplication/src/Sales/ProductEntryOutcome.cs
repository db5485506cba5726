namespace TalroVia.Application.Sales;

/// <summary>What one scanner-fed entry did with the pressed code.</summary>
public enum ProductEntryOutcome
{
    /// <summary>
    /// Values carry no explicit numbers, so inserting one in the middle renumbers those after it.
    /// </summary>
    Ignored,
    Added,
    SearchOpened,
    Unresolved,
    Unavailable,
    AwaitingInput,
    /// <summary>The entry completed the sale.</summary>
    SaleCompleted,
}
