using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// One line of a pay working: what it is, the note under it, the amount as shown, how the line is
/// drawn, and whether the amount takes pay away.
/// </summary>
/// <param name="Label">What the line is.</param>
/// <param name="Note">The note under it; empty when it has none.</param>
/// <param name="Amount">The amount as shown; empty for a line with no figure.</param>
/// <param name="Kind">How the line is drawn.</param>
/// <param name="IsNegative">Whether the amount takes pay away.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record WorkingRow(string Label, string Note, string Amount, WorkingRowKind Kind, bool IsNegative)
{
    /// <summary>Whether the line carries a note.</summary>
    public bool HasNote => Note.Length > 0;
}
