using System;
namespace TalroVia.Presentation.ViewModels;
/// <summary>
/// A unit of measure the operator can choose for a product — one row of the
/// unit dropdown in the product screen.
/// </summary>
/// <remarks>
/// A plain value: the unit's code, the label the dropdown shows, and the
/// operator's name for the unit as a hint beside it. The hint is empty when
/// the name is just the label again, so a row never repeats itself.
/// </remarks>
public sealed record UnitChoiceViewModel(string Code, string Label, string Name)
{
    /// <summary>
    /// The operator's name for the unit, or nothing when it is the same as the
    /// label — so the hint beside the dropdown never repeats the chosen unit.
    /// </summary>
    public string NameHint =>
        string.Equals(Name, Label, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : Name;
    /// <summary>
    /// The label the picker shows.
    /// </summary>
    public override string ToString() => Label;
}
