namespace TalroVia.Application.Sales;

/// <summary>
/// A code the seller scanned, answered "no such product", and whether that recurs.
/// </summary>
/// <remarks>
/// A scanner that fails once is the wire; a scanner that fails twenty times on the
/// same code means a product was saved without its barcode — which is worth knowing
/// before someone physically reprints the label.
///
/// OBSERVATIONAL: nothing in the sale depends on this being kept or being read.
/// Losing the log must never lose the scan that fed it.
///
/// Distinct codes only, with a count — a jammed trigger produces the same unknown
/// code hundreds of times a morning, and that should read as one code with a count.
/// </remarks>
public interface IUnresolvedScanLog
{
    /// <summary>Counts one more unresolved scan of <paramref name="code"/>.</summary>
    void Record(string code, BarcodeOrigin origin);
}
