using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>A label plan together with the text direction the picture is drawn in.</summary>
/// <remarks>
/// When <see cref="RightToLeft"/> is set, the drawing sets the text right to left.
/// </remarks>
[EditionFeature(Feature.Printing)]
public sealed record LabelPicturePlan(LabelPlan Plan, bool RightToLeft)
{
    /// <summary>The plan the picture is drawn from.</summary>
    public LabelPlan Plan { get; init; } = Plan;
}
