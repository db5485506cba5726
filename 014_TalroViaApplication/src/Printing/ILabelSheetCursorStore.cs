using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Remembers where a sheet stock's printing left off. Synchronising records these
/// (<see cref="SyncDomains.LabelSheetCursor"/>), so "label three of a sheet of forty-five" names the
/// same number everywhere.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public interface ILabelSheetCursorStore
{
    /// <summary>The position to resume at; one when nothing has been remembered or the remembered number no longer fits the stock.</summary>
    int NextLabel(string stockCode);

    /// <summary>Stores the next position. A copy means only the copying device records synchronisation evidence.</summary>
    void Remember(string stockCode, int nextLabel);

    /// <summary>The largest position an A4 sheet of widths down to the Sticker can hold - the whole A4 catalogue.</summary>
    public const int MaximumNextLabel = 1_000;
}
