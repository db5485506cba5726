using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Which set of boxes to read — chosen by someone wanting the expiry list brought down.
/// Distinct from <see cref="ExpiryState"/>, which classifies ONE box the same answer cannot:
/// a list wants "everything to act on", not one box's single lifecycle state.
/// </summary>
[EditionFeature(Feature.MedicineBatch)]
public enum ExpiryListFilter
{
    /// <summary>Every box that can still become a return or a discount — <see cref="ExpiryState.ReturnNow"/> and <see cref="ExpiryState.DiscountNow"/>.</summary>
    NeedsAction = 0,

    /// <summary>Only boxes already past expiry — a subset of <see cref="NeedsAction"/>.</summary>
    Expired = 1,

    /// <summary>Only boxes still inside the return window but not yet discount-due.</summary>
    NearExpiry = 2,

    /// <summary>Any box with a known expiry date at all, still sellable included.</summary>
    All = 3
}
