namespace TalroVia.Application.Sales;

/// <summary>
/// Maps each guarded till action to the least it must demand before it runs.
/// </summary>
public static class GuardedActionPolicy
{
    /// <summary>The minimum safeguard for each guarded action.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// An action was added to <see cref="GuardedSalesAction"/> without a
    /// safeguard here — it would otherwise ship unprotected.
    /// </exception>
    public static ActionSafeguard Requires(GuardedSalesAction action) => action switch
    {
        GuardedSalesAction.ClearEntireSale => ActionSafeguard.Confirmation,
        GuardedSalesAction.Refund => ActionSafeguard.Approval,
        GuardedSalesAction.VoidTransaction => ActionSafeguard.Approval | ActionSafeguard.Reason,
        GuardedSalesAction.CashOut => ActionSafeguard.Approval,
        GuardedSalesAction.CloseRegister => ActionSafeguard.Confirmation,
        GuardedSalesAction.ChangePriceBeyondLimit => ActionSafeguard.Approval,
        GuardedSalesAction.DiscountBeyondLimit => ActionSafeguard.Approval,
        // Any other action is not yet classified — fail closed.
        _ => throw new ArgumentOutOfRangeException(nameof(action), action,
            "POS-390 lists seven guarded actions and each must name its minimum safeguard. "
            + "An unclassified action would ship unprotected."),
    };

    /// <summary>True only if no approval, reason or confirmation is required.</summary>
    public static bool RunsFromASingleKeystroke(GuardedSalesAction action) =>
        Requires(action) == ActionSafeguard.None;
}
