/*
 * Fixed layout for the price list on an A4 page measured in points, split into two columns of 60
 * rows between a header band and a footer band.
 */
namespace TalroVia.Application.PriceLists;

using TalroVia.Core.Editions;

[EditionFeature(Feature.PriceListPdf)]
public static class PriceListGeometry
{
    public const int Columns = 2;
    public const int RowsPerColumn = 60;
    public const int LineUnits = 1;
    public const int HeadingUnits = 2;

    public const decimal PageWidth = 595.28m;
    public const decimal PageHeight = 841.89m;
    public const decimal Margin = 36m;
    public const decimal HeaderHeight = 52m;
    public const decimal FooterHeight = 20m;
    public const decimal ColumnGap = 24m;
    public const decimal LineFontSize = 8.5m;
    public const decimal HeadingFontSize = 7.5m;

    /// <summary>
    /// 841.89 minus two 36 margins, the 52 header and the 20 footer leaves 697.89.
    /// </summary>
    public static decimal BodyHeight => PageHeight - Margin - HeaderHeight - FooterHeight - Margin;
    /// <summary>
    /// 697.89 / 60 gives about 11.63 per row.
    /// </summary>
    public static decimal RowHeight => BodyHeight / RowsPerColumn;
    /// <summary>
    /// (595.28 - 72 - 24) / 2 gives 249.64 per column.
    /// </summary>
    public static decimal ColumnWidth => (PageWidth - (2m * Margin) - ColumnGap) / Columns;
}
