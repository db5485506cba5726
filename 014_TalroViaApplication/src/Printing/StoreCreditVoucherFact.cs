using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>One labelled fact printed on a store-credit voucher, such as who it was issued to.</summary>
/// <param name="Label">The fact's caption.</param>
/// <param name="Value">The fact's value.</param>
[EditionFeature(Feature.StoreCredit)]
public sealed record StoreCreditVoucherFact(string Label, string Value);
