using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// What generating a barcode for an unbarcoded product asks for: `<see cref="ProductUid"/>`
/// the one without a barcode, and `<see cref="Prefix"/>` a known company prefix to build the code
/// from — the operator's choice, asked for rather than chosen silently.
/// </summary>
/// <param name="ProductUid">The product to barcode.</param>
/// <param name="Prefix">
/// The company prefix the code is built from. Must be numeric.
/// </param>
/// <param name="Sequence">
/// The sequence encoded after the prefix; `null` when none is given.
/// </param>
public readonly record struct GenerateBarcodeRequest(Guid ProductUid, string Prefix, long? Sequence = null);
