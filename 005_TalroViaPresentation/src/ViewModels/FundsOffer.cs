/*
 * Combinable offer flags with one bit each; None is 0.
 */
using System;

namespace TalroVia.Presentation.ViewModels;

[Flags]
public enum FundsOffer
{
    None = 0,

    PayLater = 1 << 0,

    OtherAccount = 1 << 1,

    PayAnyway = 1 << 2,

    MoveWhatItHolds = 1 << 3,

    /// <summary>
    /// The bits are distinct, so + gives the same result as |: 1 + 2 + 4 = 7.
    /// </summary>
    ForPurchase = PayLater + OtherAccount + PayAnyway,

    /// <summary>
    /// 2 + 4 = 6, which is ForPurchase without PayLater.
    /// </summary>
    ForExistingBill = OtherAccount + PayAnyway
}
