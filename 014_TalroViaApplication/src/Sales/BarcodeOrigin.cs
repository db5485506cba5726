namespace TalroVia.Application.Sales;

/// <summary>How a product's barcode under entry was produced. Carried on the product, not guessed at scan.</summary>
public enum BarcodeOrigin
{
    /// <summary>Printed by someone forming their own GS1 identification. The common case and the default.</summary>
    Manufacturer = 1,

    /// <summary>Invented here, for upward compatibility: a zero prefix, then the FROM sequence, check digit recomputed.</summary>
    Internal = 2,
}
