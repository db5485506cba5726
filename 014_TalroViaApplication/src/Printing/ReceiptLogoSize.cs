/*
 * Three logo sizes, numbered from one, so zero names none.
 */
namespace TalroVia.Application.Printing;

public enum ReceiptLogoSize
{
    Small = 1,
    Medium = 2,
    Large = 3,
}
