/*
 * Stores label designs as JSON bodies through a LabelRegister bound to the label_design table.
 * Save serializes the whole design and presents its revision. Reads deserialize the body, then
 * take the uid, flags, revision and update time from the row's own columns.
 */
using System.Text.Json;
using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The shop's label designs in <c>label_design</c>: one row per design, its format, stock and
/// choices kept as JSON beside the revision a save must present.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public sealed class SqliteLabelDesignStore : ILabelDesignStore
{
    private readonly LabelRegister register;

    public SqliteLabelDesignStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal) =>
        register = new LabelRegister(writer, clock, confidence, deviceOrdinal, "label_design");

    public IReadOnlyList<LabelDesign> All() => register.All().Select(Design).ToList();

    public LabelDesign? ByUid(Guid uid) => register.ByUid(uid) is { } row ? Design(row) : null;

    public LabelSaveOutcome Save(LabelDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var (written, revision, updatedAt) = register.Save(design.Uid, design.Name,
            JsonSerializer.Serialize(design, LabelRegister.Json), design.IsActive, design.IsDefault, design.Revision);
        // A false written flag means the register wrote nothing and is reported as RefusedStale;
        // the returned revision and time pass through either way.
        return new LabelSaveOutcome(written ? LabelSaveVerdict.Saved : LabelSaveVerdict.RefusedStale, revision, updatedAt);
    }

    /// <summary>
    /// The with-expression lets the row's columns override the same fields inside the stored JSON.
    /// </summary>
    private static LabelDesign Design(LabelRow row) =>
        JsonSerializer.Deserialize<LabelDesign>(row.Body, LabelRegister.Json)! with
        {
            Uid = row.Uid,
            IsActive = row.IsActive,
            IsDefault = row.IsDefault,
            Revision = row.Revision,
            UpdatedAtUtc = row.UpdatedAtUtc,
        };
}
