namespace TalroVia.Application.Sales;

/// <summary>What one press of escape did.</summary>
public enum EscapeOutcome
{
    /// <summary>One thing went; there may be more to exit.</summary>
    ClosedOneLayer = 1,

    /// <summary>Everything went; the cart holds nothing and the barcode field has the cursor.</summary>
    FocusReturnedToEntry = 2,
}
