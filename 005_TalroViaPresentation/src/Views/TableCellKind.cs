namespace TalroVia.Presentation.Views;

/// <summary>
/// What a <see cref="BrarivanTable"/> column holds, which decides how its cells line up: figures right-aligned and
/// never trimmed, dates and rates centred, words on the left, a warning as a stamp.
/// </summary>
public enum TableCellKind
{
    Text,
    /// <summary>A figure: right-aligned, whole, in tabular digits.</summary>
    Tabular,
    Date,
    Rate,
    Warning,
    /// <summary>The names other screens give a figure column.</summary>
    Numeric = Tabular,
    Number = Tabular,
    Money = Tabular,
    Quantity = Tabular,
    Figure = Tabular,
    /// <summary>A date with its time, laid out as a date.</summary>
    DateTime = Date,
}
