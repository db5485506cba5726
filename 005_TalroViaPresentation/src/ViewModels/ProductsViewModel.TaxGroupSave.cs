namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel
{
    /// <summary>The tax group a save writes, or why the typed rate could not become one.</summary>
    private readonly record struct TaxGroupSave(Guid? GroupUid, TaxRefusal Refusal);

    /// <summary>
    /// Turns the tax box into the group the product is saved under. An untouched box keeps the
    /// stored group (or follows the category); a typed rate finds its group, or makes one when the
    /// person may manage tax.
    /// </summary>
    private async Task<TaxGroupSave> ResolveTaxGroupForSaveAsync(CancellationToken cancellationToken)
    {
        taxRefusal = TaxRefusal.None;
        if (!taxDirty && !taxTouched)
        {
            return new TaxGroupSave(editing is not null ? storedTaxGroup : taxRates.CategoryGroup(Category.Uid), TaxRefusal.None);
        }

        if (taxRate.Trim().Length == 0)
        {
            // A cleared box saves no group of its own, so the category's rate applies.
            return new TaxGroupSave(null, TaxRefusal.None);
        }

        if (!ProductPricingMath.TryReadPercent(taxRate, out var percent))
        {
            taxRefusal = TaxRefusal.Invalid;
            return new TaxGroupSave(null, taxRefusal);
        }

        taxRefusalPercent = percent;
        if (taxRates.FindGroup(percent) is { } found)
        {
            return new TaxGroupSave(found, TaxRefusal.None);
        }

        var made = await taxRates.EnsureGroupAsync(percent, cancellationToken).ConfigureAwait(true);
        taxRefusal = made.Verdict switch
        {
            SalesTaxGroupVerdict.Found or SalesTaxGroupVerdict.Created => TaxRefusal.None,
            SalesTaxGroupVerdict.NotPermitted => TaxRefusal.NotPermitted,
            SalesTaxGroupVerdict.Invalid => TaxRefusal.Invalid,
            _ => TaxRefusal.Unavailable,
        };
        return new TaxGroupSave(taxRefusal == TaxRefusal.None ? made.GroupUid : null, taxRefusal);
    }
}
