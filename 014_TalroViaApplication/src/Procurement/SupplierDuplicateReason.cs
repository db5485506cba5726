namespace TalroVia.Application.Procurement;

/// <summary>Which rule an existing supplier was stopped by — for the operator's own words.</summary>
public enum SupplierDuplicateReason
{
    /// <summary>
    /// Another supplier already has this phone.
    /// </summary>
    SamePhone = 1,
    /// <summary>
    /// Another supplier's name is close enough to stop the save.
    /// </summary>
    SimilarName,
}
