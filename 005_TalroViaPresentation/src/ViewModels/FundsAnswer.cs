/*
 * Answers are Back 0, the default, then PutMoney through MoveWhatItHolds at 5.
 */
namespace TalroVia.Presentation.ViewModels;

public enum FundsAnswer
{
    Back = 0,

    PutMoney,

    PayLater,

    OtherAccount,

    PayAnyway,

    MoveWhatItHolds
}
