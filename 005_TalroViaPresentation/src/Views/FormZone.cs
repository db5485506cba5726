namespace TalroVia.Presentation.Views;

/// <summary>
/// Which of the three zones of a <see cref="FormGrid"/> a field lives in. It carries no
/// layout arithmetic on its own — the grid is what turns a zone into a column and a
/// row.
/// </summary>
public enum FormZone
{
    /// <summary>Spans both columns, above them.</summary>
    Head,

    /// <summary>One column on the leading side.</summary>
    Left,

    /// <summary>One column on the trailing side.</summary>
    Right
}
