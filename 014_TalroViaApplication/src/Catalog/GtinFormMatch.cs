using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// GTIN-12 and GTIN-13 make the same item answer under two spellings, so a lookup that compares the stored value exactly is
/// blind to the other spelling. These lookups also ask the store by the other forms that Domain's <see cref="GtinForms"/>
/// names. <see cref="FindHolder"/> takes the operator's own product so that a row of that product found under another
/// spelling is not reported as another product's holder.
/// </summary>
public static class GtinFormMatch
{
    public static BarcodeAssignment? FindHolder(IBarcodeStore barcodes, string value, Guid? ownProduct)
    {
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(value);

        // An exact match wins even if it belongs to ownProduct; the exclusion only applies to rows
        // found under other spellings.
        var held = barcodes.Find(value);

        if (held is not null)
        {
            return held;
        }

        var forms = GtinForms.OtherForms(value);

        // A value with no other forms, such as a non-GTIN code, ends the search after the exact
        // lookup.
        if (forms.Count == 0)
        {
            return null;
        }

        foreach (var assignment in barcodes.FindAny(forms))
        {
            // Rows of the operator's own product under another spelling are skipped, so the first
            // row of a different product is the one reported.
            if (ownProduct is { } own && assignment.ProductUid == own)
            {
                continue;
            }

            return assignment;
        }

        return null;
    }

    /// <summary>
    /// The one assignment a typed value identifies under its other spellings. No other forms, or no rows held under them,
    /// gives null; rows that disagree on product, pack or quantity multiplier are ambiguous and also give null. Several rows
    /// for the same product, pack and multiplier count as one.
    /// </summary>
    public static BarcodeAssignment? FindOne(IBarcodeStore barcodes, string code)
    {
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(code);

        var forms = GtinForms.OtherForms(code);

        if (forms.Count == 0)
        {
            return null;
        }

        var held = barcodes.FindAny(forms);

        if (held.Count == 0)
        {
            return null;
        }

        // Rows count as one match only when product, pack and multiplier all agree, so two rows of
        // the same pack still resolve.
        var products = held
            .Select(each => (each.ProductUid, each.PackUid, each.QuantityMultiplier))
            .Distinct()
            .Count();

        // When all rows agree, any of them stands for the match, so the first is returned.
        return products == 1 ? held[0] : null;
    }
}
