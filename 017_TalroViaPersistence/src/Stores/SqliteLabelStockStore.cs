using System.Text.Json;
using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The label stocks the shop added, in <c>label_stock</c>, keyed on the stock's own uid (its
/// code). The archived ones stay: a tag printed before was stamped from them.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public sealed class SqliteLabelStockStore : ILabelStockStore
{
    private readonly LabelRegister register;

    public SqliteLabelStockStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal) =>
        register = new LabelRegister(writer, clock, confidence, deviceOrdinal, "label_stock");

    public IReadOnlyList<StoredLabelStock> All() => register.All().Select(Stock).ToList();

    public StoredLabelStock? ByUid(Guid uid) => register.ByUid(uid) is { } row ? Stock(row) : null;

    /// <summary>A stock whose code is not a designer uid has no key here and is refused as stale.</summary>
    public LabelSaveOutcome Save(StoredLabelStock stock)
    {
        ArgumentNullException.ThrowIfNull(stock);
        if (stock.Uid == Guid.Empty)
        {
            return new LabelSaveOutcome(LabelSaveVerdict.RefusedStale, 0, 0);
        }

        var (written, revision, updatedAt) = register.Save(stock.Uid, stock.Stock.Name,
            JsonSerializer.Serialize(stock.Stock, LabelRegister.Json), stock.IsActive, isDefault: false, stock.Revision);
        return new LabelSaveOutcome(written ? LabelSaveVerdict.Saved : LabelSaveVerdict.RefusedStale, revision, updatedAt);
    }

    private static StoredLabelStock Stock(LabelRow row) =>
        new(JsonSerializer.Deserialize<LabelStock>(row.Body, LabelRegister.Json)!, row.IsActive, row.Revision, row.UpdatedAtUtc);
}
