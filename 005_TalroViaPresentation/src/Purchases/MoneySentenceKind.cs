/*
 * Owed-money sentence kinds numbered 1 to 4, so zero names none.
 */
namespace TalroVia.Presentation.Purchases;

public enum MoneySentenceKind
{
    OweMore = 1,

    OweLess = 2,

    OweSame = 3,

    TheyOwe = 4
}
