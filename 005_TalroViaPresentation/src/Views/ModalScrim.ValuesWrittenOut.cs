/*
 * Modal backdrop: translucent or opaque.
 */
namespace TalroVia.Presentation.Views;

public enum ModalScrim
{
    Translucent = 0,
    Opaque = 1,
}
