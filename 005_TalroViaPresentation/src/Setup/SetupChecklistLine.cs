using FluentIcons.Common;
using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// One row of the checklist view: the item with everything it needs for its button - the state
/// names for where its decision stands, the words an open row is to be left as, and the lines
/// the head of its detail panel is read from.
/// </summary>
/// <param name="Row">Which decision the row stands for.</param>
/// <param name="Label">The row's plain title, beside a check or under its glyph.</param>
/// <param name="State">Past, the row's closing note once taken.</param>
/// <param name="IsDone">Whether the decision has been taken.</param>
/// <param name="ChoiceLabel">A small tag beside the label naming what was taken.</param>
/// <param name="ShowsChoice">Whether the small tag shows.</param>
public sealed record SetupChecklistLine(
    SetupChecklistRow Row,
    string Label,
    string State,
    bool IsDone,
    string ChoiceLabel,
    bool ShowsChoice)
{
    /// <summary>The row's icon.</summary>
    public Symbol Glyph { get; init; }

    /// <summary>What the decision means.</summary>
    public string Why { get; init; } = string.Empty;

    /// <summary>Where the row's button leads.</summary>
    public string Opens { get; init; } = string.Empty;

    /// <summary>The word on the row's button.</summary>
    public string ActionLabel { get; init; } = string.Empty;

    /// <summary>The line a done row shows for what was decided.</summary>
    public string DoneLine { get; init; } = string.Empty;
}
