namespace TalroVia.Domain.Payments;

/// <summary>
/// What a payment method DOES to a bill when it is applied - which is not the
/// same as what it is called, nor which screen its fields are displayed on.
///
/// A field rather than rules keyed on the method's name, because the two were
/// drifting: the tender screen only rendered reference fields for Card and
/// <c>CardReference</c> was Card's, so every Credit and Other sale was
/// persisted with an empty charge reference and never prompted. Settlement
/// behaviour now has exactly one home, and a method can be recorded as
/// something other than its class's default - replacing a printed docket
/// cheque, say - without the caller having to know.
///
/// Superset-only, because a tender screen cannot disable anything the bill
/// needs and the rebuilt core will enforce the same read: silently dropping a
/// required rule is exactly what the old TenderScreen did with
/// <c>null, null =&gt; true</c>.
/// </summary>
public readonly record struct PaymentMethodBehaviour(
    bool OpensDrawer,
    bool PermitsChange,
    bool PermitsOverTender,
    bool RequiresReference)
{
    /// <summary>
    /// What each class means when the designer has not said otherwise.
    ///
    /// Cash gives change and opens the drawer - no other class does, which is
    /// the only thing that kept three separate "is this cash" tests agreeing
    /// while they remained scattered. The card and prepaid classes ask for a
    /// reference: a settlement with no slip number is, the day it is audited,
    /// indistinguishable from money that never arrived.
    /// </summary>
    public static PaymentMethodBehaviour ForClass(PaymentBehaviourClass behaviourClass) =>
        behaviourClass switch
        {
            PaymentBehaviourClass.Cash =>
                new(OpensDrawer: true, PermitsChange: true, PermitsOverTender: true,
                    RequiresReference: false),

            PaymentBehaviourClass.BankCard or PaymentBehaviourClass.CardWithDelay =>
                new(OpensDrawer: false, PermitsChange: false, PermitsOverTender: false,
                    RequiresReference: true),

            PaymentBehaviourClass.Credit =>
                new(OpensDrawer: false, PermitsChange: false, PermitsOverTender: false,
                    RequiresReference: false),

            PaymentBehaviourClass.Prepaid =>
                new(OpensDrawer: false, PermitsChange: false, PermitsOverTender: false,
                    RequiresReference: true),

            PaymentBehaviourClass.Other
                or PaymentBehaviourClass.TradeIn
                or PaymentBehaviourClass.SystemExchangeCredit
                or PaymentBehaviourClass.Internal
                or PaymentBehaviourClass.External
                or PaymentBehaviourClass.Refund
                or PaymentBehaviourClass.Change
                or PaymentBehaviourClass.SuspenseLiability =>
                new(OpensDrawer: false, PermitsChange: false, PermitsOverTender: false,
                    RequiresReference: false),

            _ => throw new ArgumentOutOfRangeException(
                nameof(behaviourClass),
                behaviourClass,
                "The value is not a declared PaymentBehaviourClass, so its settlement " +
                "rules could only be guessed. Every plausible guess is wrong in one " +
                "direction: the permissive one hands cash back for a card payment and " +
                "the restrictive one stops a cash sale completing."),
        };
}
