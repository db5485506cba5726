using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

/// <summary>Reads the rows a price list is built from. Read-only throughout.</summary>
[EditionFeature(Feature.PriceLists)]
public interface IPrintableProductSource
{
    /// <summary>Every matching row presentable at the location, independent of any limit.</summary>
    IReadOnlyList<PrintableProduct> Read();
}
