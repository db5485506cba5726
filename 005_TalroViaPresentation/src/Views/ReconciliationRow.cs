using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using System.Collections.Generic;

namespace TalroVia.Presentation.Views;

/// <summary>One cell of an accounting row: label, value, and the structural operator that follows it.</summary>
public sealed record ReconciliationTerm(
    string Label,
    string Value,
    ReconciliationOperator Operator,
    string Accessible = "")
{
    /// <summary>
    /// Only the Equals operator marks the result cell, whatever position the term holds.
    /// </summary>
    public bool IsResult => Operator == ReconciliationOperator.Equals;

    public bool HasOperator => Operator != ReconciliationOperator.None;

    /// <summary>
    /// An empty Accessible string falls back to label and value, for example "Total, 12.50".
    /// </summary>
    public string AccessibleName => Accessible.Length > 0 ? Accessible : $"{Label}, {Value}";

    /// <summary>
    /// Shapes are drawn in a 12 by 12 box; None gives no geometry, so nothing is drawn.
    /// </summary>
    public Geometry? OperatorGeometry => Operator switch
    {
        ReconciliationOperator.Plus => Geometry.Parse("M 6,0 L 6,12 M 0,6 L 12,6"),
        ReconciliationOperator.Minus => Geometry.Parse("M 0,6 L 12,6"),
        ReconciliationOperator.Equals => Geometry.Parse("M 0,3.5 L 12,3.5 M 0,8.5 L 12,8.5"),
        _ => null,
    };
}

/// <summary>
/// Labelled terms separated by structural operators. Symbols are geometry, not coloured
/// meaning; equals marks the result cell (double stroke, tint, emphasized label).
/// </summary>
public sealed class ReconciliationRow : TemplatedControl
{
    public static readonly StyledProperty<IReadOnlyList<ReconciliationTerm>?> TermsProperty =
        AvaloniaProperty.Register<ReconciliationRow, IReadOnlyList<ReconciliationTerm>?>(nameof(Terms));

    public IReadOnlyList<ReconciliationTerm>? Terms
    {
        get => GetValue(TermsProperty);
        set => SetValue(TermsProperty, value);
    }
}
