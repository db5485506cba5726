/*
 * Stores label templates as JSON through a LabelRegister bound to label_template. The stored body
 * is a LabelTemplateBody built from the template, not the template itself, and reads rebuild the
 * template from that body together with its row.
 */
using System.Text.Json;
using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The shop's label templates in <c>label_template</c>: one row per template, its size, margins
/// and elements kept as JSON beside the revision a save must present.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public sealed class SqliteLabelTemplateStore : ILabelTemplateStore
{
    private readonly LabelRegister register;

    public SqliteLabelTemplateStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal) =>
        register = new LabelRegister(writer, clock, confidence, deviceOrdinal, "label_template");

    public IReadOnlyList<LabelTemplate> All() => register.All().Select(Template).ToList();

    public LabelTemplate? ByUid(Guid uid) => register.ByUid(uid) is { } row ? Template(row) : null;

    public LabelTemplateSaveOutcome Save(LabelTemplate design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var (written, revision, updatedAt) = register.Save(design.Uid, design.Name,
            JsonSerializer.Serialize(LabelTemplateBody.Of(design), LabelRegister.Json), design.IsActive, design.IsDefault,
            design.Revision);
        // Returns RefusedStale when the register reports nothing written for the presented
        // revision, and passes its revision and time through.
        return new LabelTemplateSaveOutcome(
            written ? LabelTemplateSaveVerdict.Saved : LabelTemplateSaveVerdict.RefusedStale, revision, updatedAt);
    }

    /// <summary>
    /// ToTemplate gets the whole row as well as the deserialized body to build the template.
    /// </summary>
    private static LabelTemplate Template(LabelRow row) =>
        JsonSerializer.Deserialize<LabelTemplateBody>(row.Body, LabelRegister.Json)!.ToTemplate(row);
}
