/*
 * Footer states are Entered 1, Posted 2 and Voided 3, so zero names none.
 */
namespace TalroVia.Presentation.Purchases;

public enum PostedFooterKind
{
    Entered = 1,

    Posted = 2,

    Voided = 3
}
