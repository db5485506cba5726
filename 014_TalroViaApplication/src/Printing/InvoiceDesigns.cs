using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>The named invoice designs and each one's metrics.</summary>
[EditionFeature(Feature.FbrTaxInvoice)]
public static class InvoiceDesigns
{
    /// <summary>
    /// <c>compact</c>: the same blocks, a tighter rhythm, small bodies,
    /// and every heading beside its value on one line.
    /// </summary>
    public static InvoiceMetrics Compact { get; } = new InvoiceMetrics
    {
        TitleSize = 16,
        LogoBoxHeight = 34,
        SectionGap = 10,
        PartiesGap = 12,
        RowMinHeight = 16,
        RowPadding = 9,
        RowBaseline = 11.5m,
        RowTextSize = 8.5m,
        RowLineStep = 10.5m,
        TableHeaderHeight = 18,
        TotalsStep = 14,
        TotalsEndGap = 10,
        OneLineHeading = true,
    };

    /// <summary>The metrics for <paramref name="token"/>; any other token is the standard design.</summary>
    public static InvoiceMetrics Of(string token) =>
        string.Equals(token, "compact", StringComparison.Ordinal) ? Compact : InvoiceMetrics.Standard;
}
