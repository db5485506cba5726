using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One arithmetic sense the Calculate column's single commit control offers.
/// </summary>
/// <remarks>
/// <para>
/// The picker's <c>ItemsSource</c> entry, carried to the commit and rendered by template. The senses
/// are a fixed vocabulary, not data the profile supplies.
/// </para>
/// </remarks>
public sealed record SaleTotalOperatorChoice(SaleTotalOperator Operator, string Symbol, string Name)
{
    /// <summary>The symbol and its name together, the form both lists and the closed face show.</summary>
    public string Display => Symbol + "  " + Name;
}
