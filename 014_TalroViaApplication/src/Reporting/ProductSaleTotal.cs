using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Reporting;

/// <summary>One product's sold quantity, net and, where known, cost.</summary>
[EditionFeature(Feature.CoreTill)]
public readonly record struct ProductSaleTotal(
    string ProductName,
    Quantity Quantity,
    Money Net,
    Money? Cost);
