using TalroVia.Application.Sales;
using FluentIcons.Common;
using System;
using System.Threading.Tasks;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The boundary the return counter speaks through: the verbs it hands to the window and the
/// small facts the flow cannot read for itself. The required handlers are supplied together.</summary>
public sealed class ReturnFlowActions
{
    /// <summary>A scan or keyed reference landing as a lookup in the given find mode. The reference
    /// text is null when no number was keyed.</summary>
    public required Func<ReturnFindMode, string?, Task> Search { get; init; }

    /// <summary>Opens the sale with the given UID.</summary>
    public required Func<Guid, Task> Open { get; init; }

    /// <summary>The mechanics of the refund - stock, the receipt, the account - stay behind this
    /// delegate; the screen supplies the selection.</summary>
    public required Func<ReturnRefundRequest, Task> Refund { get; init; }

    /// <summary>Settles the difference of an exchange.</summary>
    public required Func<Task> SettleDifference { get; init; }

    /// <summary>The door Exchange uses: the current return is handed over as a refund order.</summary>
    public required Func<ReturnRefundRequest, Task> SettleExchange { get; init; }

    /// <summary>A short name from the unit catalogue.</summary>
    public Func<string, string>? UnitShortName { get; init; }

    /// <summary>Choose the customer for store credit.</summary>
    public Action<Action<CounterCustomerViewModel>>? PickCreditCustomer { get; init; }

    /// <summary>The shop's country, read at the moment it is needed.</summary>
    public Func<string>? ShopCountry { get; init; }

    /// <summary>Items read by the no-receipt step.</summary>
    public NoReceiptItemsActions? NoReceiptItems { get; init; }

    /// <summary>Whether the no-receipt return is offered.</summary>
    public Func<bool>? NoReceiptOffered { get; init; }

    /// <summary>Drafts the no-receipt return.</summary>
    public Func<NoReceiptRequest, bool, Task>? NoReceiptReview { get; init; }

    /// <summary>Commits the no-receipt return.</summary>
    public Func<NoReceiptConfirmRequest, Task>? NoReceiptConfirm { get; init; }
}

/// <summary>A method a refund can go back through on the rail, with its icon and cap.</summary>
/// <param name="IsOriginal">The original sale was settled through this method.</param>
public readonly record struct RefundRailMethod(Guid Uid, string Name, Symbol Icon, bool IsCash, long Cap, bool IsOriginal = false);
