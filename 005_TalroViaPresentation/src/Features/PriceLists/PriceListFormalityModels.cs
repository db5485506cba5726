/*
 * Declares two immutable records for price lists, both marked with the customer pricing edition
 * feature: a product name and SKU pair, and a set of navigation callbacks.
 */
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Features.PriceLists;

[EditionFeature(Feature.CustomerPricingApply)]
public sealed record PriceListProductLabel(string Name, string Sku);

/// <summary>
/// Customers and Products receive an intent, while the remaining three callbacks take no argument;
/// all five return a bool.
/// </summary>
[EditionFeature(Feature.CustomerPricingApply)]
public sealed record PriceListLinks(
	Func<CustomerIntent, bool> Customers,
	Func<bool> CustomerGroups,
	Func<ProductsIntent, bool> Products,
	Func<bool> CanOpenCustomerGroups,
	Func<bool> CanOpenProducts);
