/*
 * Tidy actions for a product: move, archive or leave alone.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ProductTidyAction
{
    Move = 1,
    Archive = 2,
    LeaveAlone = 3,
}
