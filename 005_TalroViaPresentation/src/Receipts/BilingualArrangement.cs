/*
 * Names how two receipt languages are laid out: stacked, or with English primary.
 */
namespace TalroVia.Presentation.Receipts;

public enum BilingualArrangement
{
    Stacked = 0,
    EnglishPrimary = 1,
}
