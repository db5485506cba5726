/*
 * Connects the sales screen's return, exchange and no-receipt actions to the host's async workers,
 * often passing the same arguments in a different order. It also resolves unit abbreviations and
 * the business country, builds refund plans, and voids a sale. The void result collapses into
 * three kinds: denied by the guard, declined by the use case, or voided.
 */
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    private Task SearchReturnFlow(ReturnFlowViewModel flow, ReturnFindMode mode, string term)
    {
        return FindReturnSalesAsync(flow, term, mode);
    }

    private Task OpenReturnFlowSale(ReturnFlowViewModel flow, Guid saleUid)
    {
        // The sale uid comes first here, although the flow is the first parameter of this method.
        return ReturnCorrectLast(saleUid, flow);
    }

    private Task TakeReturnRefund(
        SalesViewModel screen,
        ReturnFlowViewModel flow,
        ReturnRefundRequest request)
    {
        return CommitReturnAsync(request, flow, screen);
    }

    private Task SettleExchangeDifference(
        SalesViewModel screen,
        ReturnFlowViewModel flow,
        SalesCart cart,
        CartLineEditors editors)
    {
        return SettleExchangeDifferenceAsync(screen, flow, cart, editors);
    }

    private Task CommitExchangeRefund(
        SalesViewModel screen,
        ReturnFlowViewModel flow,
        SalesCart cart,
        ReturnRefundRequest request)
    {
        return CommitExchangeRefundAsync(screen, flow, cart, request);
    }

    private string UnitAbbreviationFor(string code)
    {
        // An unknown unit code gives an empty abbreviation rather than null.
        return Units.Find(code)?.Abbreviation ?? string.Empty;
    }

    private void OpenCustomerPickerForSale(
        SalesViewModel screen,
        Action<CounterCustomerViewModel> onChosen)
    {
        OpenCounterCustomerPicker(screen, onChosen);
    }

    private string? OwnCountryFor()
    {
        // The country is resolved at the scope of the current branch and register, with the third
        // scope part left null.
        return Settings.Effective(
            SettingsCatalog.BusinessCountry,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;
    }

    /// <summary>
    /// Returns the flow it was given, unchanged.
    /// </summary>
    private static ReturnFlowViewModel CurrentReturnFlow(ReturnFlowViewModel flow)
    {
        return flow;
    }

    private bool CanOfferNoReceipt()
    {
        return NoReceiptPolicies().Current.IsOffered;
    }

    private Task ReviewForNoReceiptAsync(
        SalesViewModel screen,
        ReturnFlowViewModel flow,
        NoReceiptRequest request,
        bool exchange)
    {
        // The exchange flag moves ahead of the screen in the worker's parameter order.
        return ReviewNoReceiptReturnAsync(request, flow, exchange, screen);
    }

    private Task ConfirmNoReceipt(
        SalesViewModel screen,
        ReturnFlowViewModel flow,
        SalesCart cart,
        NoReceiptConfirmRequest ask)
    {
        return ConfirmNoReceiptReturnAsync(screen, flow, cart, ask);
    }

    private RefundPlanResult PlanRefund(
        Money total,
        RefundMode mode,
        Guid target,
        Money owed,
        List<RefundSource> paidWith,
        IReadOnlyDictionary<Guid, long> alreadyRefunded,
        RefundMethod cash,
        RefundMethod? storeCredit,
        IReadOnlyList<RefundMethod> offered)
    {
        // RefundPlan.For takes owed before mode and adds Ids between cash and target. Total and
        // owed are both Money, so swapping them would still compile but would give a wrong plan.
        return RefundPlan.For(
            total,
            owed,
            mode,
            paidWith,
            alreadyRefunded,
            cash,
            Ids,
            target,
            storeCredit,
            offered);
    }

    /// <summary>
    /// Voids a sale and, when the void left the customer in credit, names that customer.
    /// </summary>
    private async Task<SaleVoidResult> RunSaleVoidAsync(
        UserActor actor,
        Guid saleUid,
        string reason,
        CancellationToken cancellationToken)
    {
        // The void is sent with the reason and a null third argument.
        var outcome = await Returns.Void
            .InvokeAsync(actor, new SaleVoid(saleUid, reason, null), cancellationToken);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // A guard refusal gives Denied, with a default void verdict, no customer, no credit
            // and no detail.
            return new SaleVoidResult(SaleVoidKind.Denied, default, string.Empty, null, string.Empty);
        }

        var result = outcome.Result;
        if (result.Verdict != VoidVerdict.Voided)
        {
            // The use case ran but did not void the sale, so its verdict and detail are passed
            // back for display.
            return new SaleVoidResult(SaleVoidKind.Declined, result.Verdict, string.Empty, null, result.Detail);
        }

        // The sale is looked up only when the void left customer credit. A sale that cannot be
        // found gives an empty name.
        var customerName = result.CustomerCredit.HasValue
                               ? Returns.Sales.Find(saleUid)?.Summary.CustomerName ?? string.Empty
                               : string.Empty;

        return new SaleVoidResult(
            SaleVoidKind.Voided,
            result.Verdict,
            customerName,
            result.CustomerCredit,
            string.Empty);
    }
}
