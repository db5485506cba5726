using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The stored names for the value-carrying legs a spec may show: name, price, MRP, shop name,
/// logo, sku and the rest. <b>Persisted - do not rename.</b>
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public static class LabelShownFields
{
    /// <summary>The stored key for a leg.</summary>
    public static string Code(LabelShownField field)
        => field switch
        {
            LabelShownField.Name => "name",
            LabelShownField.Price => "price",
            LabelShownField.Mrp => "mrp",
            LabelShownField.ShopName => "shop",
            LabelShownField.Logo => "logo",
            LabelShownField.Sku => "sku",
            LabelShownField.Variant => "variant",
            LabelShownField.Batch => "batch",
            LabelShownField.Expiry => "expiry",
            LabelShownField.Manufactured => "mfg",
            LabelShownField.Unit => "unit",
            LabelShownField.Brand => "brand",
            LabelShownField.Category => "category",
            LabelShownField.Warranty => "warranty",
            LabelShownField.GenericName => "generic",
            LabelShownField.ShopPhone => "phone",
            LabelShownField.Size => "size",
            LabelShownField.PromoPrice => "promoprice",
            LabelShownField.PromoOff => "promooff",
            LabelShownField.PromoUntil => "promountil",
            LabelShownField.Imei => "imei",
            LabelShownField.Serial => "serial",
            LabelShownField.DeviceFacts => "devicefacts",
            LabelShownField.NetWeight => "netweight",
            LabelShownField.PricePerKg => "priceperkg",
            LabelShownField.PackedOn => "packedon",
            LabelShownField.BestBefore => "bestbefore",
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };

    /// <summary>The leg a stored key names, or false when it is unrecognised.</summary>
    public static bool TryParse(string code, out LabelShownField field)
    {
        // Parsing runs through Code, so every enum member must have a key; a member missing from
        // the switch makes Code throw here, and parsing any key fails.
        foreach (var candidate in Enum.GetValues<LabelShownField>())
        {
            // Ordinal comparison makes keys case-sensitive; two members sharing a key would
            // resolve to whichever the enum lists first.
            if (string.Equals(Code(candidate), code, StringComparison.Ordinal))
            {
                field = candidate;
                return true;
            }
        }

        // The default leg is returned alongside false, so the result must be checked before the
        // leg is used.
        field = default;
        return false;
    }
}
