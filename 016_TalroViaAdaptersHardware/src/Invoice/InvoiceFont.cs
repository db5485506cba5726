namespace TalroVia.Adapters.Hardware.Invoice;

/// <summary>The two faces an invoice is printed in.</summary>
public enum InvoiceFont
{
    /// <summary>
    /// The values start at 1, so a default of 0 matches neither face.
    /// </summary>
    Regular = 1,
    Bold = 2,
}
