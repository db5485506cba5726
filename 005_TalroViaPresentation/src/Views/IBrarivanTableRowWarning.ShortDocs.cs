/*
 * Lets a table row item report whether it carries a warning.
 */
namespace TalroVia.Presentation.Views;

public interface IBrarivanTableRowWarning
{
    bool IsWarned { get; }
}
