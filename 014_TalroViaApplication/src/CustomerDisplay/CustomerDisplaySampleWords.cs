namespace TalroVia.Application.CustomerDisplay;

using TalroVia.Core.Editions;

/// <summary>
/// Canned, shop-chosen wordings for the customer display: <see cref="Products"/>, <see cref="Customer"/>,
/// <see cref="Cash"/>, <see cref="Wallet"/> and <see cref="SaleNumber"/>.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplaySampleWords(
    IReadOnlyList<string> Products,
    string Customer,
    string Cash,
    string Wallet,
    string SaleNumber);
