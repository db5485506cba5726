/*
 * Two flavours of do and don't: changes or keeps.
 */
namespace TalroVia.Presentation.Views;

public enum DoDontFlavour
{
    Changes = 0,
    Keeps = 1,
}
