/*
 * Modal dialog placement: centred, or at the inline end.
 */
namespace TalroVia.Presentation.Views;

public enum ModalDialogPlacement
{
    Centre = 1,
    InlineEnd = 2,
}
