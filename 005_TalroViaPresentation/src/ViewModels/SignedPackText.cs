using System;
using TalroVia.Presentation.Catalog;
using TalroVia.Core.Quantities;

namespace TalroVia.Presentation.ViewModels;

internal static class SignedPackText
{
    /// <summary>A quantity change in its pack wording, signed, or empty when the change is zero or has no pack wording.</summary>
    internal static string Of(PackStockLabels labels, Guid productUid, Quantity change)
    {
        if (change.IsZero)
        {
            return string.Empty;
        }

        // The pack wording is asked for the magnitude only, so the sign is added once here and
        // never doubled by a negative quantity's own wording.
        var amount = change.IsNegative ? -change : change;
        var secondary = labels.SecondaryOf(productUid, amount);

        // The sign is a true minus sign, not a hyphen; a product with no pack wording yields empty
        // rather than a bare sign.
        return secondary.Length == 0 ? string.Empty : (change.IsNegative ? "−" : "+") + secondary;
    }
}
