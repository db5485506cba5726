using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>Storage for user-saved label stocks; the request handler validates the cached reference first.</summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public interface ILabelStockStore
{
    /// <summary>Every saved stock, shared and archived.</summary>
    IReadOnlyList<StoredLabelStock> All();

    /// <summary>A stock by its revision identifier, or null.</summary>
    StoredLabelStock? ByUid(Guid uid);

    /// <summary>
    /// Inserts the stock, or replaces its content where the uid already exists. Stored shapes the
    /// labelling side could never make are refused rather than saved to print on nothing.
    /// </summary>
    LabelSaveOutcome Save(StoredLabelStock stock);
}
