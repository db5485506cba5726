/*
 * Lets a table row item report whether it is tinted.
 */
namespace TalroVia.Presentation.Views;

public interface IBrarivanTableRowTint
{
    bool IsTinted { get; }
}
