/*
 * Holds one pre-formatted card of the credit register, plus flags for the actions it offers and
 * helpers that views bind to.
 */
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One card on the credit register – a customer, or the TOTAL card. Pure presentation:
/// every string is already formatted.</summary>
[EditionFeature(Feature.CustomerCredit)]
public sealed record CreditRowViewModel(
    Guid Uid,
    bool IsTotal,
    string Name,
    string Phone,
    string Days0To30,
    string Days31To60,
    string Days61To90,
    string Over90,
    string Balance,
    string Overdue,
    string Limit,
    string HowLong,
    bool IsLong,
    string LastMoneyIn,
    string LastEntry,
    BalanceDirection Direction,
    bool CanReceive,
    bool CanRemind,
    bool CanEditLimit,
    ReceivableRow? Source,
    string ReceiveLabel = "",
    string RemindLabel = "",
    bool CanRefund = false,
    string RefundLabel = "")
{
    /// <summary>
    /// The TOTAL card and customer cards are told apart only by IsTotal.
    /// </summary>
    public bool IsCustomer => !IsTotal;
    /// <summary>
    /// An empty Phone string means the card has no phone number.
    /// </summary>
    public bool HasPhone => Phone.Length > 0;

    /// <summary>
    /// The TOTAL card never shows a limit; a customer card without CanEditLimit shows it as plain
    /// text.
    /// </summary>
    public bool ShowsPlainLimit => IsCustomer && !CanEditLimit;
}
