using TalroVia.Application.Printing;

namespace TalroVia.Persistence.Stores;

/// <summary>The JSON form of a <see cref="LabelTemplate"/>'s design: everything but the columns kept beside it.</summary>
internal sealed record LabelTemplateBody(
    string Name,
    LabelTemplateKind Kind,
    string PresetCode,
    int WidthMicrometres,
    int HeightMicrometres,
    int MarginLeftMicrometres,
    int MarginTopMicrometres,
    int MarginRightMicrometres,
    int MarginBottomMicrometres,
    int GapMicrometres,
    LabelMediaMark Mark,
    int OrientationDegrees,
    int LabelsAcross,
    IReadOnlyList<LabelElement> Elements)
{
    /// <summary>The body of <paramref name="template"/>.</summary>
    internal static LabelTemplateBody Of(LabelTemplate template) => new(
        template.Name, template.Kind, template.PresetCode, template.WidthMicrometres, template.HeightMicrometres,
        template.MarginLeftMicrometres, template.MarginTopMicrometres, template.MarginRightMicrometres,
        template.MarginBottomMicrometres, template.GapMicrometres, template.Mark, template.OrientationDegrees,
        template.LabelsAcross, template.Elements);

    /// <summary>The template this body and the row's columns make.</summary>
    internal LabelTemplate ToTemplate(LabelRow row) => new(row.Uid, Name, Kind, Elements)
    {
        PresetCode = PresetCode,
        WidthMicrometres = WidthMicrometres,
        HeightMicrometres = HeightMicrometres,
        MarginLeftMicrometres = MarginLeftMicrometres,
        MarginTopMicrometres = MarginTopMicrometres,
        MarginRightMicrometres = MarginRightMicrometres,
        MarginBottomMicrometres = MarginBottomMicrometres,
        GapMicrometres = GapMicrometres,
        Mark = Mark,
        OrientationDegrees = OrientationDegrees,
        LabelsAcross = LabelsAcross,
        IsActive = row.IsActive,
        IsDefault = row.IsDefault,
        Revision = row.Revision,
        UpdatedAtUtc = row.UpdatedAtUtc,
    };
}
