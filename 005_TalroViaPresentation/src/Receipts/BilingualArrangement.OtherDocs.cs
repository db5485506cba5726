/*
 * Stacked is 0 and so the default; EnglishPrimary is 1.
 */
namespace TalroVia.Presentation.Receipts;

public enum BilingualArrangement
{
    Stacked = 0,

    EnglishPrimary = 1
}
