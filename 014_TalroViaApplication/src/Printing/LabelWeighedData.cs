using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Printing;

/// <summary>
/// A weighed-product label already decided — the printable content, or the reason there is none.
/// </summary>
[EditionFeature(Feature.LabelDesigner)]
public sealed record WeighedLabel(
    WeighedLabelProblem Problem,
    decimal NetWeightKg,
    Money? PricePerKg,
    Money? Price,
    string Barcode,
    EmbeddedDataKind Carries,
    DateOnly PackedOn,
    DateOnly? BestBefore,
    string Detail = "",
    int Digits = 0)
{
    /// <summary>
    /// Any other problem blocks printing, even when a price or barcode is filled in.
    /// </summary>
    public bool CanPrint => Problem is WeighedLabelProblem.None;
}

/// <summary>What was weighed: the net weight, the date, and the best-before interval in days.</summary>
[EditionFeature(Feature.LabelDesigner)]
public readonly record struct LabelWeighedInput(decimal NetWeightKg, DateOnly PackedOn, int BestBeforeDays);
