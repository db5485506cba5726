/*
 * Price list rows carry a Units value that each subtype fixes: a product line passes 1 and a
 * heading passes 2 to the protected constructor.
 */
namespace TalroVia.Application.PriceLists;

using TalroVia.Core.Editions;

[EditionFeature(Feature.PriceListPdf)]
public record PriceListRow
{
    /// <summary>
    /// Without an argument, Units keeps its default of 0.
    /// </summary>
    protected PriceListRow()
    {
    }

    protected PriceListRow(int units)
    {
        Units = units;
    }

    public int Units { get; }
}

[EditionFeature(Feature.PriceListPdf)]
public sealed record PriceListLine(Guid ProductUid, string Name, string Price, string Unit) : PriceListRow(1);

[EditionFeature(Feature.PriceListPdf)]
public sealed record PriceListHeading(string Text) : PriceListRow(2);
