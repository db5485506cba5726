namespace TalroVia.Presentation.Views;

/// <summary>
/// Row items expose their grouping as a BrarivanTableRowGroup value.
/// </summary>
public interface IBrarivanTableRowGroup
{
    BrarivanTableRowGroup RowGroup { get; }
}
