namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// What about a preset would visibly change if a business with data chose it.
/// </summary>
public enum BusinessTypeDifferenceKind
{
    /// <summary>
    /// Values come in shown and hidden or start and stop pairs, describing what a business with
    /// data would see change.
    /// </summary>
    MedicineFieldsShown = 1,
    MedicineFieldsHidden = 2,
    NewProductsTrackExpiry = 3,
    NewProductsStopTrackingExpiry = 4,
    NewProductsTrackSerials = 5,
    NewProductsStopTrackingSerials = 6,
    LabelDesignsAdded = 7,
}
