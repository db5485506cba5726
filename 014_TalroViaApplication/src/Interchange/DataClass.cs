using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>The kinds of data that can be imported and exported.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum DataClass
{
    /// <summary>
    /// Starts at 1, so a default of 0 names no data class.
    /// </summary>
    Products = 1,
    Customers,
    Suppliers,
}
