/*
 * Immutable record of a heading, labels, two row keys and a target column id, plus a leave-out
 * count that drives one derived flag.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

[EditionFeature(Feature.InterchangeToolkit)]
public sealed record BulkCreateFamilyWait(
    string Heading, int HeadRowKey, int GoToRowKey, string GoToColumnId, string GoToLabel,
    int LeaveOutCount, string LeaveOutLabel)
{
    /// <summary>
    /// A zero or negative count gives false.
    /// </summary>
    public bool CanLeaveOut => LeaveOutCount > 0;
}
